/*
 * Lowers a random selection of the child LowerableGrounds on demand and raises all of them again,
 * including after a death teleport when resetOnDeath is set. Grounds are kept sorted left to
 * right, so list neighbours are neighbours in space, which the choice of an adjacent ground relies
 * on.
 */
using UnityEngine;
using System.Collections.Generic;

public class LowerableGroundGroup : MonoBehaviour { 
    public bool resetOnDeath = true;

    private List<LowerableGround> grounds;
    private List<int> available;
    private List<int> adjacentIndices;

    private void Awake() { 
        grounds = this.GetComponentsInHierarchy<LowerableGround>();
        available = new List<int>(grounds.Count);
        adjacentIndices = new List<int>();
        // The x difference is scaled by 1000 and truncated, so grounds closer than 0.001 apart
        // compare as equal; for example, x values of 2.0 and 2.0004 give 0.
        grounds.Sort((LowerableGround a, LowerableGround b) => (int)((a.transform.position.x - b.transform.position.x) * 1000));
    }

    private void Start() {
        Singletons.noxState.onDeathTeleport += ResetOnDeath; 
    }

    private void OnDestroy() {
        if (Singletons.noxState) {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    private void ResetOnDeath() { 
        if (resetOnDeath) {
            RaiseAllGrounds();
        }
    }

    public void LowerGrounds(Act4Boss.StompAndThrustParams.GroundParams args) {
        //Play sfx
        Singletons.audio.PlaySound("FinalBoss_GroundLower");

        // The count is capped at the number of grounds. The random pool can still be smaller (the
        // aligned ground is left out when it may not lower), so the picks below stop once it is empty.
        int numToLower = Mathf.Min(args.numGroundsToLower.Get(), grounds.Count);
        if (numToLower < 1) {
            return;
        }
        bool lowerAAdjacentGround = args.lowerAtLeastOneAdjacentGround.Get();
        bool allowLowerCurrent = args.allowCurrentGroundToLower.Get();
        // Alignment below is tested against the position of noxController's transform.
        Vector2 bossPos = Singletons.noxController.transform.position.ToVector2();
        available.Clear();
        adjacentIndices.Clear();
        // When the aligned ground may lower, it joins its neighbours as an adjacent candidate and
        // stays in the random pool. Otherwise it is left out of both, and only its neighbours are
        // candidates. Only the first aligned ground found adds candidates.
        if (allowLowerCurrent) {
            for (int i = 0; i < grounds.Count; ++i) {
                if (lowerAAdjacentGround && adjacentIndices.Count < 1 && grounds[i].IsHorizontallyAligned(bossPos)) {
                    adjacentIndices.Add(i);
                    if (i > 0) {
                        adjacentIndices.Add(i - 1);
                    }
                    if (i < (grounds.Count - 1)) {
                        adjacentIndices.Add(i + 1);
                    }
                }
                available.Add(i); 
            }
        } else {
            for (int i = 0; i < grounds.Count; ++i) {
                if (!grounds[i].IsHorizontallyAligned(bossPos)) {
                    available.Add(i); 
                } else if (lowerAAdjacentGround && adjacentIndices.Count < 1) {
                    if (i > 0) {
                        adjacentIndices.Add(i - 1);
                    }
                    if (i < (grounds.Count - 1)) {
                        adjacentIndices.Add(i + 1);
                    }
                }
            }
        }
        // Example with five grounds, ground 2 aligned, and the current ground not allowed to
        // lower: the pool is 0, 1, 3 and 4, and the candidates are 1 and 3. With three to lower,
        // one candidate is lowered, which leaves two random picks from the other three.
        if (lowerAAdjacentGround && adjacentIndices.Count > 0) {
            int adjacentIndex = adjacentIndices[UnityEngine.Random.Range(0, adjacentIndices.Count)];
            grounds[adjacentIndex].Lower();
            --numToLower;
            available.Remove(adjacentIndex);
        }
        for (int i = 0; i < numToLower && available.Count > 0; ++i) {
            int j = UnityEngine.Random.Range(0, available.Count);
            int index = available[j];
            available.RemoveAt(j);
            grounds[index].Lower();
        }
    }

    public void RaiseAllGrounds() {
        // Counted so the sound plays only when at least one ground was actually lowered; Raise on
        // a ground that is not lowered does nothing.
        int raised = 0;
        for (int i = 0; i < grounds.Count; ++i) {
            if (grounds[i].isLowered) {
                ++raised;
            }
            grounds[i].Raise();
        }
        if (raised > 0) {
            Singletons.audio.PlaySound("FinalBoss_GroundLower");
        }
    }
}
