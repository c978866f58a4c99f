/*
 * Contract for receiving navigation sweep hits, with separate callbacks for navigator hits and for
 * a body's AABB and circle sweeps.
 */
namespace TelmeTra.CharacterNavigation
{
	public interface INavigationHitPropagator
	{
		void OnNavigationHit(AreaNavigator navigator, AreaNavigator.SweepHitWrapper hit);
		void OnNavigationBodyAABBHit(NavigationBody body, NavAABBSweepHit hit);
		void OnNavigationBodyCircleHit(NavigationBody body, NavCircleSweepHit hit);
	}
}
