/*
 * Discovers ghost replays from the user's subscribed Workshop items, downloading one item at a
 * time through a queue of SteamWorkshopDownloader objects. Each finished item's install path is
 * resolved, its ghostreplay.dat is read, and the ghost is added to the caller's list if its data
 * is valid, with counts of found and failed items. The onFinished callback runs once the queue is
 * empty or the discovery is stopped. Import folders, exports and folder actions use the shared PC
 * helpers.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using TelmeTra;
using Steamworks;

public class SteamGhostsManager : GhostReplaysManager
{
    /// <summary>
    /// The queue of downloads still to run: the head is the one in progress, and every item in it
    /// stays subscribed to OnSubscriptionDownloaded.
    /// </summary>
    List<SteamWorkshopDownloader> ongoing;
    List<GhostDataWrapper> lbBuffer;
    /// <summary>
    /// A non-null lbResult marks a discovery in progress; the callback, the result and the target
    /// list belong to that discovery.
    /// </summary>
    GhostsDiscoveryResult lbResult;
    Action<GhostsDiscoveryResult> lbCallback;
    BishopString steamStringBuffer;

    static readonly GhostBundle[] GHOST_BUNDLES = new GhostBundle[] { };
    
    protected override void Initialize()
    {
        ongoing = new List<SteamWorkshopDownloader>();
        steamStringBuffer = new BishopString(128);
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
        // Ends any earlier discovery first, which reports it to its own callback as a failure.
        StopLeaderboardDiscovery();

        lbResult = new GhostsDiscoveryResult(true, 0, 0);
        lbCallback = onFinished;
        lbBuffer = ghosts;

        uint count = SteamUGC.GetNumSubscribedItems();
        PublishedFileId_t[] ids = new PublishedFileId_t[count];
        // GetSubscribedItems returns how many ids it actually filled, and only that many are
        // queued.
        count = SteamUGC.GetSubscribedItems(ids, count);

        for (int i = 0; i < count; i++)
        {
            SteamWorkshopDownloader downloader = new SteamWorkshopDownloader(ids[i], false, true);
            downloader.onDownloadFinished += OnSubscriptionDownloaded;
            ongoing.Add(downloader);
        }

        // If no download can start, including when there are no subscriptions, onFinished gets
        // isSuccess false with zero counts.
        if (!StartNextOngoingWorkshopDownload())
        {
            StopLeaderboardDiscovery();
        }
    }

    /// <summary>
    /// Drops and unsubscribes items from the head of the queue until one starts a download. Items
    /// that fail to start are not counted in numFailed. It returns false once the queue is empty.
    /// </summary>
    bool StartNextOngoingWorkshopDownload()
    {
        bool result = false;

        while (ongoing.Count > 0)
        {
            if (ongoing[0].InitiateDownload())
            {
                result = true;
                break;
            }
            else
            {
                ongoing[0].onDownloadFinished -= OnSubscriptionDownloaded;
                ongoing.RemoveAt(0);
            }
        }

        return result;
    }

    /// <summary>
    /// Does nothing when no discovery is active. Otherwise it unsubscribes and drops all queued
    /// downloads and reports the result with isSuccess false.
    /// </summary>
    void StopLeaderboardDiscovery()
    {
        if (lbResult == null)
        {
            return;
        }

        for (int i = 0; i < ongoing.Count; i++)
        {
            ongoing[i].onDownloadFinished -= OnSubscriptionDownloaded;
        }

        ongoing.Clear();
        lbResult.isSuccess = false;
        LightfallUtilities.SafeInvokeAndNull(ref lbCallback, lbResult);
    }

    /// <summary>
    /// The download status is not checked; whether an item counts is decided by its install info,
    /// file read and ghost data below.
    /// </summary>
    void OnSubscriptionDownloaded(Downloader result, Downloader.EResult status)
    {
        result.onDownloadFinished -= OnSubscriptionDownloaded;
        SteamWorkshopDownloader steamSubscription = (SteamWorkshopDownloader) result;
        ongoing.Remove(steamSubscription);
        // A download that finishes after its discovery ended is still removed from the queue but
        // not counted.
        if (lbResult == null || lbBuffer == null)
        {
            return;
        }

        bool isValid = true;
        ulong unused0;
        string itemPath;
        uint unused1;
        if (!SteamUGC.GetItemInstallInfo(steamSubscription.workshopId, out unused0, out itemPath, 256, out unused1))
        {
            isValid = false;
        }

        if (isValid)
        {
            uint itemState = SteamUGC.GetItemState(steamSubscription.workshopId);
            // For non-legacy items the install path is a folder: trailing separators are trimmed
            // and "/ghostreplay.dat" is appended, so a folder path ending in a separator still
            // gets exactly one "/" before the file name. Legacy items use the path as it stands.
            if ((itemState & (uint) EItemState.k_EItemStateLegacyItem) != (uint) EItemState.k_EItemStateLegacyItem)
            {
                steamStringBuffer.Recycle(itemPath);
                steamStringBuffer.TrimEnd(SaveGameManager.POSSIBLE_PATH_SEPARATORS);
                steamStringBuffer.Append("/");
                steamStringBuffer.Append("ghostreplay.dat");
                itemPath = steamStringBuffer.ToString();
            }

            byte[] readBytes;
            try
            {
                // Any exception while reading marks the item as failed instead of ending the
                // discovery.
                readBytes = File.ReadAllBytes(itemPath);
            }
            catch (Exception)
            {
                isValid = false;
                readBytes = null;
            }

            if (isValid)
            {
                GhostDataWrapper ghostData = new GhostDataWrapper(readBytes);

                if (ghostData.HasValidData())
                {
                    lbBuffer.Add(ghostData);
                }
                else
                {
                    isValid = false;
                }
            }
        }

        if (isValid)
        {
            lbResult.numDiscovered++;
        }
        else
        {
            lbResult.numFailed++;
        }

        // Once no further download can start, the result goes to the callback and lbResult is
        // cleared, which ends this discovery.
        if (!StartNextOngoingWorkshopDownload())
        {
            LightfallUtilities.SafeInvokeAndNull(ref lbCallback, lbResult);
            lbResult = null;
        }
    }


    /// <summary>
    /// Imports come from the PC imports folder, the same as in the other managers.
    /// </summary>
    protected override void DiscoverGhostsFromImportsFolder(ref List<GhostDataWrapper> ghosts, Action<GhostsDiscoveryResult> onFinished)
    {
        GhostReplaysManager.DiscoverFilesInImportsFolderOnPC(ref ghosts, onFinished);
    }
}
