using System;
using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    /// <summary>
    /// Put on a navigation area's transform, it raises events for every navigator or body that
    /// hits the area, so other objects can listen without implementing INavigationHitPropagator.
    /// </summary>
    public class NavigationHitReceiver : MonoBehaviour, INavigationHitPropagator {

        public event Action<AreaNavigator, AreaNavigator.SweepHitWrapper> onHit;
        public event Action<NavigationBody, NavAABBSweepHit> onBodyAABBHit;
        public event Action<NavigationBody, NavCircleSweepHit> onBodyCircleHit;

        public void OnNavigationHit( AreaNavigator navigator, AreaNavigator.SweepHitWrapper hit )
        {
            onHit.SafeInvoke( navigator, hit );
        }

        public void OnNavigationBodyAABBHit( NavigationBody body, NavAABBSweepHit hit )
        {
            onBodyAABBHit.SafeInvoke( body, hit );
        }

        public void OnNavigationBodyCircleHit( NavigationBody body, NavCircleSweepHit hit )
        {
            onBodyCircleHit.SafeInvoke( body, hit );
        }
    }

}
