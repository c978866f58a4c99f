/*
 * On Start, jumps the required Animator to the named state on the given layer at a normalized
 * time, where 0 is the state's start and 1 its end.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class SetAnimAtTime : MonoBehaviour
{
    private const string DEFAULT_NAME = "default name";

    public int layer;
    public float normalizedTime = 1;
    public string animationState = DEFAULT_NAME;

    void Start()
    {
        Animator anim = GetComponent<Animator>();
        anim.Play(animationState, layer, normalizedTime);
    }
}
