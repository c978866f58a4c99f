/// <summary>
/// Bundles a cinematic config, skip and timing flags, an outro and a snapshot transit duration.
/// </summary>
public struct CinematicParams {
	public CinematicConfig cinematic;
	public bool manuallySyncAmbienceTiming;
	public bool allowSkipping;
	public AbstractOutro outro;
	public float snapshotTransitDuration;
}
