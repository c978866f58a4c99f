/*
 * Lists the control modes for Blox, numbered 0 (Nothing) through 7 (RotoBlox).
 */
using UnityEngine;

public enum BloxControlMode {
	Nothing,
	Platform,
	Shield,
	StaticBlock,
	StaticSpin,
	FreeControl,
	Snapping,
	RotoBlox
}
