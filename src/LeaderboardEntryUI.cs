/*
 * A UI row that shows one leaderboard entry's rank, user name and formatted time, and a selected
 * state driven through an Animator bool. Refresh either fills the row from a valid entry or shows
 * placeholders, and rawData keeps the entry shown so HasValidData can check it.
 */
using TelmeTra;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardEntryUI : MonoBehaviour
{
    const string SELECTED_ANIM_PARAM = "IsSelected";

    public Text rank;
    public UserNameUI userName;
    public Text value;

    public Animator cachedAnimator { get; private set; }
    public LeaderboardEntry rawData { get; private set; }

    void Awake()
    {
        // The Animator may be absent, so SetSelected checks for null before setting the parameter.
        cachedAnimator = this.GetComponentInHierarchy<Animator>();
    }

    public void Select() { SetSelected(true); }

    public void Deselect() { SetSelected(false); }

    public void SetSelected(bool enable)
    {
        if (cachedAnimator != null)
        {
            cachedAnimator.SetBool(SELECTED_ANIM_PARAM, enable);
        }
    }

    public bool HasValidData()
    {
        return rawData != null && rawData.user.IsValidSafe();
    }

    public void Refresh(LeaderboardEntry entry)
    {
        // A null entry and an entry without a valid score both show dashes and clear rawData, so
        // HasValidData then returns false.
        if (entry == null || !entry.HasValidScore())
        {
            if (rank != null)
            {
                rank.text = "-";
            }
            if (userName != null)
            {
                userName.Refresh((CrossPlatformUser) null);
            }
            if (value != null)
            {
                value.text = "-:--.---";
            }
            rawData = null;
        }
        else
        {
            if (rank != null)
            {
                rank.text = entry.rank.ToString();
            }
            if (userName != null)
            {
                userName.Refresh(entry.user);
            }
            if (value != null)
            {
                // The entry value is shown as a time through FormatMs; the placeholder above takes
                // the same shape.
                value.text = LightfallUtilities.FormatMs(entry.value, true, false);
            }
            rawData = entry;
        }
    }
}
