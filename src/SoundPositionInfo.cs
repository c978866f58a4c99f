/*
 * Holds the sound name, radii and volume range that PlaySoundAtPosition reads.
 */
using UnityEngine;

public class SoundPositionInfo : MonoBehaviour
{
	public float minVolume;
	public string soundToPlay = string.Empty;
	public float minRadius = 10;
	public float maxRadius = 20;
	public float maxVolume = 1;
}
