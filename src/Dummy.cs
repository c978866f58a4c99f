/*
 * Declares Dummy, a MonoBehaviour component with no members or behaviour.
 */
using UnityEngine;

public class Dummy : MonoBehaviour {}
