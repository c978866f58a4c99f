/*
 * Base for components that perform a single action when Activate is called.
 */
using UnityEngine;

public abstract class AbstractActivable : MonoBehaviour
{
	abstract public void Activate();
}
