/// <summary>
/// Triggers a checkpoint activation when the "Activate" method is called (when it is activated).
/// </summary>
public class CheckpointActivator : AbstractActivable
{
    /// <summary>
    /// The checkpoint to activate.
    /// </summary>
    public Checkpoint cp;

    public override void Activate()
    {
        // A checkpoint left unset makes activation do nothing.
        if(cp != null) {
            // Trigger the checkpoint to activate.
            cp.TriggerActivationIfAppropriate();
        }
    }
}
