/*
 * Popup that switches between normal and hard difficulty: up chooses normal and down chooses hard.
 * Each choice sets the animator's isHard bool and swaps the background sprite, and GetDifficulty
 * reports the current choice. SaveSlotPanel forwards its up and down input here while it is in
 * difficulty selection.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TelmeTra;
using ArabicSupport;

public class DifficultyPopup : AbstractMenu
{
    public Animator anim;
    public Image background;
    public Sprite normalBackground;
    public Sprite hardBackground;

    int HASH_IS_HARD = Animator.StringToHash("isHard");
    bool isHard;

    protected override void Start()
    {
        base.Start();
        SetIsHard(false);
        anim.SetBool(HASH_IS_HARD, false);
    }

    void SetIsHard(bool isHard)
    {
        this.isHard = isHard;
        anim.SetBool(HASH_IS_HARD, isHard);

        var spr = isHard ? hardBackground : normalBackground;
        background.overrideSprite = spr;
    }

    public void OnUp(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e))
            return;
        SetIsHard(false);
    }

    public void OnDown(SingleButtonInputEvent e)
    {
        if (!CanProcessInput(e))
            return;
        SetIsHard(true);
    }

    /// <summary>
    /// Only button-down events pass this check; they are consumed with Consume(true) before
    /// returning true.
    /// </summary>
    bool CanProcessInput(SingleButtonInputEvent e)
    {
        if (e.IsButtonDown())
        {
            e.Consume(true);
            return true;
        }

        return false;
    }

    public EDifficulty GetDifficulty()
    {
        return isHard ? EDifficulty.Hard : EDifficulty.Normal;
    }
}
