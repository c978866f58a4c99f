/*
 * Base types for cinematics: each exposes whether it can be skipped, and intro and outro
 * subclasses must implement start, finish and skip hooks.
 */
using UnityEngine;

public abstract class AbstractCinematic : MonoBehaviour {
    public bool canSkip { get; protected set; }

    /// <summary>
    /// Overrides must call base.Start, or canSkip stays false.
    /// </summary>
    protected virtual void Start() {
        canSkip = true; // Can always skip at start.
    }
}

public abstract class AbstractIntro : AbstractCinematic
{
    public abstract void OnStartIntro();
    public abstract void OnFinishIntro();
    public abstract void OnSkipIntro();
}

public abstract class AbstractOutro : AbstractCinematic
{
    public abstract void OnStartOutro();
    public abstract void OnFinishOutro();
    public abstract void OnSkipOutro();
}
