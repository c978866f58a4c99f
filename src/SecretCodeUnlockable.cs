/*
 * Serializable holder for an input action sequence, empty by default.
 */
using System;

[Serializable]
public class SecretCodeUnlockable
{
	public InputActionField[] unlockSequence = new InputActionField[0];
}
