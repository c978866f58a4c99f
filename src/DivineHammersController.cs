/*
 * Reorders the inherited triggerables after the base setup: every ScrollingAnimationTriggerable
 * among the children is gathered and sorted by world x, smallest first, so rising progress hits
 * them from left to right.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class DivineHammersController : ScrollingAnimationTriggerer {
    protected override void Start() {
        base.Start();
        triggerables = GetComponentsInChildren<ScrollingAnimationTriggerable>();
        List<ScrollingAnimationTriggerable> asList = new List<ScrollingAnimationTriggerable>(triggerables);
        asList.Sort((a, b) => {
            if (a.transform.position.x < b.transform.position.x) {
                return -1;
            } else if (a.transform.position.x > b.transform.position.x) {
                return 1;
            }
            return 0;
        });
        triggerables = asList.ToArray();
    }
}
