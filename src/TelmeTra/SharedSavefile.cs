using UnityEngine;
using System.IO;
using Steamworks;
using CodeStage.AntiCheat.Storage;
using CodeStage.AntiCheat.Common;

namespace TelmeTra
{
    /// <summary>
    /// Read must consume exactly the fields and types that Write produced for the same version, in
    /// the same order, because BinaryReader sees only raw bytes.
    /// </summary>
    public interface ISavable
    {
        void Write(BinaryWriter writer, int version);
        void Read(BinaryReader reader, int version);
        void ResetData();
    }

    /// <summary>
    /// Success is 0, so a default-initialized result reads as success.
    /// </summary>
    public enum ESaveResult
    {
        Success,
        InvalidUser,
        AccessDenied,
        FileCorrupted,
        OutOfSpace,
        BadBufferData
    }

    /// <summary>
    /// Values match ESaveResult only through FileCorrupted, then diverge at 4, so convert between
    /// the two by name rather than by casting.
    /// </summary>
    public enum ELoadResult
    {
        Success,
        InvalidUser,
        AccessDenied,
        FileCorrupted,
        FileNotFound,
        BadBufferData,
    }

    public enum ECloudSyncSaveResult
    {
        Success, 		/// < Cloud save was successful
        NotAllowed,		/// < Player has disabled cloud usage for Steam
        StorageFull,	/// < Player has no storage space left in the cloud
        Failed,			/// < Idk what happened, doesn't really matter anyway
    }

    public enum ECloudSyncLoadResult
    {
        Success, 		/// < Cloud load was successful
        NotAllowed,		/// < Player has disabled cloud usage for Steam
        BufferNotFound,	/// < Player didn't have any save in the cloud
        Failed,			/// < Idk what happened, doesn't really matter anyway
    }
}
