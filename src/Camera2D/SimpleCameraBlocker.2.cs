using UnityEngine;

namespace Camera2D
{
	public partial class SimpleCameraBlocker
	{
		/// <summary>
		/// Moves the viewport to the position proposed so far, worked out as GetAdjustedCameraPosition
		/// ends: each axis is the mean of the blockers that hit it, or the initial position when none
		/// did. The side test position follows, still without the lead.
		/// </summary>
		private static void AdjustViewport(ref LightFallRect vp, ref Vector2 posWithoutCamLead, Vector2 adjustedPosSum, Vector2 initialPos, Vector2 camLead)
		{
			var adjustedPos = initialPos;
			if (s_HorzBlockers.Count > 0)
				adjustedPos.x = adjustedPosSum.x / s_HorzBlockers.Count;
			if (s_VertBlockers.Count > 0)
				adjustedPos.y = adjustedPosSum.y / s_VertBlockers.Count;

			vp.Translate(adjustedPos - vp.center);
			posWithoutCamLead = vp.center - camLead;
		}
	}
}
