/*
 * A ghost replays manager with no bundles and no leaderboard ghosts: it reports no bundles and
 * allows import and export with file extensions. Showing folders, emptying folders and scanning
 * the imports folder all go to the shared PC helpers of GhostReplaysManager.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TelmeTra;

public class DummyGhostsManager : GhostReplaysManager
{
    static readonly GhostBundle[] GHOST_BUNDLES = new GhostBundle[] { };

    protected override void Initialize()
    {
        
    }

    protected override bool UseGhostsBundles() { return false; }
    protected override GhostBundle[] GetAllBundles() { return GHOST_BUNDLES; }

    protected override bool AllowImportExport() { return true; }
    protected override bool ExportGhostsWithExtensions() { return true; }
    protected override bool CanShowImportExportFolders() { return true; }
    protected override void ShowImportExportFolders() { GhostReplaysManager.ShowImportExportFolderOnPC(); }
    protected override void DeleteAllFilesFromFolder(string folder) { GhostReplaysManager.EmptyFolderOnPC(folder); }

    protected override void DiscoverLeaderboardGhosts(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onFinished)
    {
        // Reports success at once with zero discovered and zero failed and adds nothing to the
        // ghosts list, so the caller's onFinished still runs exactly once.
        onFinished.SafeInvoke(new GhostsDiscoveryResult(true, 0, 0));
    }
    
    protected override void DiscoverGhostsFromImportsFolder(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onFinished)
    {
        GhostReplaysManager.DiscoverFilesInImportsFolderOnPC(ref ghosts, onFinished);
    }
}
