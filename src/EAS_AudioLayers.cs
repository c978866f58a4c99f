/// <summary>
/// Priorities of the audio snapshot transitions, passed to AudioController.AddSnapshotTransition; the
/// active snapshot with the highest priority is the one heard.
/// </summary>
public class EAS_AudioLayers
{
    /// <summary>
    /// A voice line played by a menu. The same priority VoiceOverPlayer gives the FocusVO snapshot for
    /// its voice lines, below cutscenes (10), the pause menu (15) and bosses (20).
    /// </summary>
    public const int guiDialogueVO = 8;
}
