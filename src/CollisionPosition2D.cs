/*
 * Names four collision sides numbered 0 to 3, with ERROR set apart at 100.
 */
using UnityEngine;

public enum CollisionPosition2D: int {
	LEFT,
	RIGHT,
	TOP,
	BOTTOM,
	ERROR = 100
}
