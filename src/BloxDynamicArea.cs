using UnityEngine;

public class BloxDynamicArea : BloxSpinInstanceDynamicArea
{
    protected override void Start()
    {
        base.Start();
        Blox.onControlModeChanged += OnBloxControlChanged;
    }

    protected override void OnDestroy()
    {
        Blox.onControlModeChanged -= OnBloxControlChanged;
        base.OnDestroy();
    }

    /// <summary>
    /// Navigation obstacle for the blox is off in Nothing, RotoBlox and FreeControl, and on in every
    /// other mode.
    /// </summary>
    private void OnBloxControlChanged(BloxControlMode old, BloxControlMode mode)
    {
        // can't navigate onto blox while in those mods so we don't need the blox constrol dynamic navigation obstacle
        if (mode == BloxControlMode.Nothing || mode == BloxControlMode.RotoBlox || mode == BloxControlMode.FreeControl)
            Deactivate();
        else
            Activate();
    }
}
