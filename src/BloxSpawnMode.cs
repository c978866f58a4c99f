/*
 * Lists Blox spawn modes, numbered 0 (None) through 4 (Free).
 */
using UnityEngine;

public enum BloxSpawnMode {
	None,
	Static,
	Attached,
	RotoBlox,
	Free
}
