// Stand-in for Steamworks.NET (Steam client API): workshop items kept in memory, each item's content in
// <persistentDataPath>/steam_workshop/<id>/. Creating, updating, subscribing and downloading are answered
// through CallResult/Callback; "installed" means the client may read that folder.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public static class SteamUGC
    {
        private const ulong FirstItemId = 100001;

        private sealed class Item
        {
            public PublishedFileId_t id;
            public bool subscribed;
            public bool installed;
            public bool downloading;
            public ERemoteStoragePublishedFileVisibility visibility;
            public uint timestamp;
        }

        private sealed class Update
        {
            public PublishedFileId_t item;
            public string contentFolder;
            public ERemoteStoragePublishedFileVisibility? visibility;
        }

        private static readonly Dictionary<ulong, Item> s_Items = new Dictionary<ulong, Item>();
        private static readonly List<ulong> s_ItemOrder = new List<ulong>();
        private static readonly Dictionary<ulong, Update> s_Updates = new Dictionary<ulong, Update>();
        private static ulong s_NextItem = FirstItemId;
        private static ulong s_NextUpdate = 1;

        static SteamUGC()
        {
            StandInState.ResetActions.Add(Reset);
        }

        /// <summary>
        /// Stand-in only: publishes an item (made by someone else) whose content is a copy of the folder,
        /// subscribed and/or installed as asked. Returns its id.
        /// </summary>
        public static PublishedFileId_t AddStandInItem(string contentFolder, bool subscribed = true, bool installed = true)
        {
            Item item = NewItem();
            CopyContent(contentFolder, FolderOf(item.id));
            item.subscribed = subscribed;
            item.installed = installed;
            return item.id;
        }

        public static uint GetNumSubscribedItems()
        {
            if (!StandInState.Running)
            {
                return 0;
            }
            uint count = 0;
            foreach (ulong id in s_ItemOrder)
            {
                if (s_Items[id].subscribed)
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>Fills the ids of subscribed items, in subscription order; returns how many were written.</summary>
        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            if (!StandInState.Running || pvecPublishedFileID == null)
            {
                return 0;
            }
            uint max = Math.Min(cMaxEntries, (uint)pvecPublishedFileID.Length);
            uint count = 0;
            foreach (ulong id in s_ItemOrder)
            {
                if (count >= max)
                {
                    break;
                }
                if (s_Items[id].subscribed)
                {
                    pvecPublishedFileID[count++] = new PublishedFileId_t(id);
                }
            }
            return count;
        }

        /// <summary>EItemState flags of the item (0 when unknown).</summary>
        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
        {
            Item item = GetItem(nPublishedFileID);
            if (item == null)
            {
                return 0;
            }
            // This stub never reports k_EItemStateNeedsUpdate or k_EItemStateLegacyItem, which the
            // Steam client can set.
            EItemState state = 0;
            if (item.subscribed)
            {
                state |= EItemState.k_EItemStateSubscribed;
            }
            if (item.installed)
            {
                state |= EItemState.k_EItemStateInstalled;
            }
            if (item.downloading)
            {
                state |= EItemState.k_EItemStateDownloading;
            }
            return (uint)state;
        }

        /// <summary>Size, folder and last update time of an installed item; false if not installed.</summary>
        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            punSizeOnDisk = 0;
            pchFolder = string.Empty;
            punTimeStamp = 0;
            Item item = GetItem(nPublishedFileID);
            if (item == null || !item.installed || cchFolderSize == 0)
            {
                return false;
            }

            string folder = FolderOf(item.id);
            // Like the native call, the folder is cut to fit the caller's buffer (one char kept for the end).
            pchFolder = folder.Length < cchFolderSize ? folder : folder.Substring(0, (int)cchFolderSize - 1);
            punSizeOnDisk = SizeOf(folder);
            punTimeStamp = item.timestamp;
            return true;
        }

        /// <summary>Bytes downloaded and total of an item being downloaded or installed.</summary>
        public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
        {
            punBytesDownloaded = 0;
            punBytesTotal = 0;
            Item item = GetItem(nPublishedFileID);
            if (item == null || (!item.downloading && !item.installed))
            {
                return false;
            }
            punBytesTotal = SizeOf(FolderOf(item.id));
            // Progress is all or nothing in this stub: while an item downloads it reports 0 bytes
            // done, then the full size once the DownloadItemResult_t delivery marks it installed,
            // whereas the Steam client reports partial progress.
            punBytesDownloaded = item.installed ? punBytesTotal : 0;
            return true;
        }

        /// <summary>Starts downloading a known item; it is installed when DownloadItemResult_t is delivered.</summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
        {
            // bHighPriority is ignored in this stub, while the Steam client uses it to move the
            // download ahead of others.
            Item item = GetItem(nPublishedFileID);
            if (item == null)
            {
                return false;
            }
            if (item.downloading)
            {
                return true;
            }
            item.downloading = true;
            DownloadItemResult_t result = new DownloadItemResult_t
            {
                m_unAppID = new AppId_t(StandInState.AppId),
                m_nPublishedFileId = item.id,
                m_eResult = EResult.k_EResultOK
            };
            StandInState.PostCallback(result, () =>
            {
                item.downloading = false;
                item.installed = true;
            });
            return true;
        }

        /// <summary>Answers RemoteStorageSubscribePublishedFileResult_t; an unknown item is k_EResultFileNotFound.</summary>
        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            if (!StandInState.Running)
            {
                return SteamAPICall_t.Invalid;
            }
            Item item = GetItem(nPublishedFileID);
            // Subscribing here only sets the flag; the Steam client also downloads and installs a
            // subscribed item, but in this stub it stays uninstalled until DownloadItem is called.
            if (item != null)
            {
                item.subscribed = true;
            }
            return StandInState.AnswerNewCall(new RemoteStorageSubscribePublishedFileResult_t
            {
                m_eResult = item != null ? EResult.k_EResultOK : EResult.k_EResultFileNotFound,
                m_nPublishedFileId = nPublishedFileID
            });
        }

        /// <summary>Makes a new empty item of this game and answers CreateItemResult_t with its id.</summary>
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            // eFileType is ignored in this stub, while the Steam client creates the item with that
            // type.
            if (!StandInState.Running || nConsumerAppId.m_AppId != StandInState.AppId)
            {
                return SteamAPICall_t.Invalid;
            }
            Item item = NewItem();
            return StandInState.AnswerNewCall(new CreateItemResult_t
            {
                m_eResult = EResult.k_EResultOK,
                m_nPublishedFileId = item.id,
                m_bUserNeedsToAcceptWorkshopLegalAgreement = false
            });
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
        {
            if (!StandInState.Running || nConsumerAppId.m_AppId != StandInState.AppId)
            {
                return UGCUpdateHandle_t.Invalid;
            }
            ulong handle = s_NextUpdate++;
            s_Updates[handle] = new Update { item = nPublishedFileID };
            return new UGCUpdateHandle_t(handle);
        }

        /// <summary>The folder whose files become the item's content when the update is submitted.</summary>
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
        {
            Update update;
            if (!s_Updates.TryGetValue(handle.m_UGCUpdateHandle, out update) || string.IsNullOrEmpty(pszContentFolder))
            {
                return false;
            }
            update.contentFolder = pszContentFolder;
            return true;
        }

        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility)
        {
            Update update;
            if (!s_Updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
            {
                return false;
            }
            update.visibility = eVisibility;
            return true;
        }

        /// <summary>
        /// Applies the update now: the content folder's files replace the item's, and the settings are
        /// kept. Answers SubmitItemUpdateResult_t: k_EResultFileNotFound for an unknown item or a missing
        /// content folder, k_EResultIOFailure if the copy fails.
        /// </summary>
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            // pchChangeNote is ignored in this stub, which applies the update at once with no
            // upload, while the Steam client uploads over time and keeps the change note with the
            // item.
            Update update;
            if (!StandInState.Running || !s_Updates.TryGetValue(handle.m_UGCUpdateHandle, out update))
            {
                return SteamAPICall_t.Invalid;
            }
            s_Updates.Remove(handle.m_UGCUpdateHandle);

            Item item = GetItem(update.item);
            EResult result = EResult.k_EResultOK;
            if (item == null || (update.contentFolder != null && !Directory.Exists(update.contentFolder)))
            {
                result = EResult.k_EResultFileNotFound;
            }
            else
            {
                if (update.contentFolder != null && !CopyContent(update.contentFolder, FolderOf(item.id)))
                {
                    result = EResult.k_EResultIOFailure;
                }
                if (update.visibility.HasValue)
                {
                    item.visibility = update.visibility.Value;
                }
                item.timestamp = Now();
            }

            // The legal-agreement flag is always false in this stub; the Steam client sets it when
            // the user still has to accept the workshop agreement.
            return StandInState.AnswerNewCall(new SubmitItemUpdateResult_t
            {
                m_eResult = result,
                m_bUserNeedsToAcceptWorkshopLegalAgreement = false,
                m_nPublishedFileId = update.item
            });
        }

        private static Item NewItem()
        {
            Item item = new Item
            {
                id = new PublishedFileId_t(s_NextItem++),
                visibility = ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic,
                timestamp = Now()
            };
            s_Items[item.id.m_PublishedFileId] = item;
            s_ItemOrder.Add(item.id.m_PublishedFileId);
            return item;
        }

        private static Item GetItem(PublishedFileId_t id)
        {
            Item item;
            return StandInState.Running && s_Items.TryGetValue(id.m_PublishedFileId, out item) ? item : null;
        }

        private static string FolderOf(PublishedFileId_t id)
        {
            return Path.Combine(Application.persistentDataPath, "steam_workshop", id.m_PublishedFileId.ToString());
        }

        private static uint Now()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static ulong SizeOf(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return 0;
            }
            ulong size = 0;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                size += (ulong)new FileInfo(file).Length;
            }
            return size;
        }

        /// <summary>Replaces the destination folder with a copy of the source folder's files.</summary>
        private static bool CopyContent(string source, string destination)
        {
            try
            {
                if (Directory.Exists(destination))
                {
                    Directory.Delete(destination, true);
                }
                Directory.CreateDirectory(destination);
                if (string.IsNullOrEmpty(source) || !Directory.Exists(source))
                {
                    return true;
                }
                foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, folder)));
                }
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), true);
                }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void Reset()
        {
            s_Items.Clear();
            s_ItemOrder.Clear();
            s_Updates.Clear();
            s_NextItem = FirstItemId;
            s_NextUpdate = 1;
        }
    }
}
