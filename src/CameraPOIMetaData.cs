/*
 * Scriptable asset holding one weight value; CreateAsset makes a new instance through
 * AssetUtilities using fixed file and folder names.
 */
using UnityEngine;
using TelmeTra;

public class CameraPOIMetaData : ScriptableObject
{
    private const string NATIVE_FOLDER  = "/Resources/Data/";
    private const string DEFAULT_FILE   = "CameraPOIData.asset";

    public float weight = 1f;

    public static CameraPOIMetaData CreateAsset()
    {
        return AssetUtilities.CreateAsset<CameraPOIMetaData>(DEFAULT_FILE, NATIVE_FOLDER);
    }
}
