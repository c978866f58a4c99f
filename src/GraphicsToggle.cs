/*
 * Binds a menu toggle to one saved graphics setting, VSync or subtitles, chosen by option. Once
 * the save game has loaded, the toggle is set from the stored value, and later selecting or
 * deselecting writes the new value back through SaveValue.
 */
using TelmeTra;

public class GraphicsToggle : MenuToggle
{
	public enum GraphicsOption { VSync, Subtitles }
	public GraphicsOption option;

	protected override void Start()
	{
		base.Start();
        // The select and deselect handlers are attached after this line, so if this callback runs
        // at once, setting the initial state does not write back to settings.
        Singletons.saveGame.WaitUntilLoaded(() => { if (GetValue()) Select(); else Deselect(); });
		onSelect += OnSelect;
		onDeselect += OnDeselect;
	}

    private bool GetValue()
    {
        switch (option)
        {
            case GraphicsOption.VSync:
                // VSync is stored as an int; any nonzero value counts as on, and SaveValue writes
                // 1 or 0.
                return Singletons.saveGame.settings.GetVSync() != 0;
            case GraphicsOption.Subtitles:
                return Singletons.saveGame.settings.GetSubtitles();
        }
        return false;
	}
	
	protected override void OnDestroy()
	{
		base.OnDestroy();
		onSelect -= OnSelect;
		onDeselect -= OnDeselect;
	}

	private void OnSelect(MenuToggle toggle)
	{
		SaveValue(true);
	}

	private void OnDeselect(MenuToggle toggle)
	{
        SaveValue(false);
	}

    private void SaveValue(bool isSelected)
    {
        Singletons.saveGame.WaitUntilLoaded(() =>
        {
	        switch (option)
	        {
            case GraphicsOption.VSync:
                Singletons.saveGame.settings.SetVSync(isSelected ? 1 : 0);
                break;
            case GraphicsOption.Subtitles:
                // Subtitles are marked as set by the user before the value itself is stored.
                Singletons.saveGame.settings.SetHasUserSetSubtitles(true);
                Singletons.saveGame.settings.SetSubtitles(isSelected);
                break;
            }
        });
    }
}
