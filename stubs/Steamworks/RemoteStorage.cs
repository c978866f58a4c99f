// Stand-in for Steamworks.NET (Steam client API): the user's remote-storage (cloud) files, kept as plain
// files in <persistentDataPath>/steam_remote/<steamid>/. Names are case-insensitive (kept lowercase).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Steamworks
{
    public static class SteamRemoteStorage
    {
        private static readonly Dictionary<ulong, byte[]> s_AsyncReads = new Dictionary<ulong, byte[]>();

        static SteamRemoteStorage()
        {
            StandInState.ResetActions.Add(Reset);
        }

        /// <summary>Stand-in only: whether the user allows cloud saves for their account.</summary>
        public static bool StandInCloudEnabledForAccount { get; set; } = true;

        /// <summary>Stand-in only: whether the user allows cloud saves for this game.</summary>
        public static bool StandInCloudEnabledForApp { get; set; } = true;

        public static bool IsCloudEnabledForAccount()
        {
            return StandInState.Running && StandInCloudEnabledForAccount;
        }

        public static bool IsCloudEnabledForApp()
        {
            return StandInState.Running && StandInCloudEnabledForApp;
        }

        public static bool FileWrite(string pchFile, byte[] pvData, int cubData)
        {
            string path = PathOf(pchFile);
            if (path == null || pvData == null || cubData < 0 || cubData > pvData.Length)
            {
                return false;
            }
            return WriteFile(path, pvData, cubData);
        }

        /// <summary>Reads up to cubDataToRead bytes of the file; returns how many were read (0 if missing).</summary>
        public static int FileRead(string pchFile, byte[] pvData, int cubDataToRead)
        {
            string path = PathOf(pchFile);
            if (path == null || pvData == null || cubDataToRead <= 0 || !File.Exists(path))
            {
                return 0;
            }
            try
            {
                byte[] data = File.ReadAllBytes(path);
                int count = Math.Min(Math.Min(data.Length, cubDataToRead), pvData.Length);
                Array.Copy(data, pvData, count);
                return count;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>The file's size in bytes, 0 if it does not exist.</summary>
        public static int GetFileSize(string pchFile)
        {
            string path = PathOf(pchFile);
            if (path == null || !File.Exists(path))
            {
                return 0;
            }
            return (int)new FileInfo(path).Length;
        }

        /// <summary>Writes the file now and answers RemoteStorageFileWriteAsyncComplete_t.</summary>
        public static SteamAPICall_t FileWriteAsync(string pchFile, byte[] pvData, uint cubData)
        {
            string path = PathOf(pchFile);
            if (path == null || pvData == null || cubData > pvData.Length)
            {
                return SteamAPICall_t.Invalid;
            }
            EResult result = WriteFile(path, pvData, (int)cubData) ? EResult.k_EResultOK : EResult.k_EResultIOFailure;
            return StandInState.AnswerNewCall(new RemoteStorageFileWriteAsyncComplete_t { m_eResult = result });
        }

        /// <summary>
        /// Reads cubToRead bytes from nOffset and answers RemoteStorageFileReadAsyncComplete_t; the bytes are
        /// then taken with FileReadAsyncComplete. A missing file is answered k_EResultFileNotFound; a range
        /// past the end of the file is refused.
        /// </summary>
        public static SteamAPICall_t FileReadAsync(string pchFile, uint nOffset, uint cubToRead)
        {
            string path = PathOf(pchFile);
            if (path == null)
            {
                return SteamAPICall_t.Invalid;
            }

            SteamAPICall_t call = StandInState.NewCall();
            RemoteStorageFileReadAsyncComplete_t complete = new RemoteStorageFileReadAsyncComplete_t
            {
                m_hFileReadAsync = call,
                m_nOffset = nOffset,
                m_cubRead = 0
            };

            if (!File.Exists(path))
            {
                complete.m_eResult = EResult.k_EResultFileNotFound;
                StandInState.PostCallResult(call, complete);
                return call;
            }

            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                complete.m_eResult = EResult.k_EResultIOFailure;
                StandInState.PostCallResult(call, complete);
                return call;
            }

            if ((ulong)nOffset + cubToRead > (ulong)data.Length)
            {
                return SteamAPICall_t.Invalid;
            }

            byte[] read = new byte[cubToRead];
            Array.Copy(data, (int)nOffset, read, 0, (int)cubToRead);
            complete.m_eResult = EResult.k_EResultOK;
            complete.m_cubRead = cubToRead;
            ulong key = call.m_SteamAPICall;
            StandInState.PostCallResult(call, complete, () => s_AsyncReads[key] = read);
            return call;
        }

        /// <summary>Copies the bytes of a delivered async read (once); cubToRead may not exceed what was read.</summary>
        public static bool FileReadAsyncComplete(SteamAPICall_t hReadCall, byte[] pvBuffer, uint cubToRead)
        {
            byte[] read;
            if (!s_AsyncReads.TryGetValue(hReadCall.m_SteamAPICall, out read) || pvBuffer == null || cubToRead > read.Length || cubToRead > pvBuffer.Length)
            {
                return false;
            }
            s_AsyncReads.Remove(hReadCall.m_SteamAPICall);
            Array.Copy(read, pvBuffer, (int)cubToRead);
            return true;
        }

        /// <summary>Full path of a remote file of the signed-in user, or null when the client is not running
        /// or the name is not a plain relative one.</summary>
        private static string PathOf(string name)
        {
            if (!StandInState.Running || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(Application.persistentDataPath))
            {
                return null;
            }
            string normalized = name.Replace('\\', '/').ToLowerInvariant();
            if (normalized.StartsWith("/") || Path.IsPathRooted(normalized) || Array.IndexOf(normalized.Split('/'), "..") >= 0)
            {
                return null;
            }
            string root = Path.Combine(Application.persistentDataPath, "steam_remote", SteamUser.StandInSteamID.m_SteamID.ToString());
            return Path.Combine(root, normalized);
        }

        private static bool WriteFile(string path, byte[] data, int count)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] bytes = new byte[count];
                Array.Copy(data, bytes, count);
                File.WriteAllBytes(path, bytes);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void Reset()
        {
            s_AsyncReads.Clear();
            StandInCloudEnabledForAccount = true;
            StandInCloudEnabledForApp = true;
        }
    }
}
