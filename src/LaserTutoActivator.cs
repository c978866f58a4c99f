/*
 * Laser that deactivates the linked input tutorial after each Blox hit.
 */
using UnityEngine;

public class LaserTutoActivator : Laser
{
	public BaseInputTutorial toActivate;

	protected override void HitBlox(Vector2 intersection, float distance)
	{
		base.HitBlox(intersection, distance);

		toActivate.Deactivate();
	}
}
