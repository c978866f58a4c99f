/*
 * Polls the BreakOnSpin crystals under this object every frame and, once all are broken, sets the
 * boat afloat, triggers quaieAnim, disables that animator's collider and deactivates the tutorial
 * if it is active; this happens at most once.
 */
using UnityEngine;

public class BoatCrystalCluster : MonoBehaviour
{
    [SerializeField]
    private Boat boat;

    [SerializeField]
    private Animator quaieAnim;

    [SerializeField]
    private BaseInputTutorial tuto;

    private BreakOnSpin[] breakables;
    private bool wasActivated;

    private void Start()
    {
        wasActivated = false;
        breakables = GetComponentsInChildren<BreakOnSpin>();

        if(breakables == null)
        {
            breakables = new BreakOnSpin[0];
        }
    }

    private void Update()
    {
        if (wasActivated)
            return;

        int brokenCount = 0;
        for (int i = 0; i < breakables.Length; i++)
        {
            // Destroyed crystals compare equal to null in Unity and count as broken, as do those
            // that have interacted. With no crystals, 0 >= 0 fires on the first Update.
            if (breakables[i] == null)
            {
                ++brokenCount;
            }
            else if (breakables[i].hasInteracted)
            {
                ++brokenCount;
            }
        }

        // we have broken all the crystals
        if (brokenCount >= breakables.Length)
            OnBoatClusterRemoved();
    }

    private void OnBoatClusterRemoved()
    {
        if (wasActivated)
            return;

        wasActivated = true;
        boat.SetAfloat();
        quaieAnim.SetTrigger("setAffloat");
        quaieAnim.GetComponent<Collider2D>().enabled = false;

        if (tuto != null && tuto.isActiveAndEnabled)
        {
            tuto.Deactivate();
        }
    }
}
