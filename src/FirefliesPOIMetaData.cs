/*
 * A ScriptableObject settings asset that holds a lerp time, with a factory that creates it as
 * FirefliesPOIData.asset in the Resources data folder through AssetUtilities.
 */
using TelmeTra;
using UnityEngine;

public class FirefliesPOIMetaData : ScriptableObject
{
    private const string NATIVE_FOLDER = "/Resources/Data/";

    private const string DEFAULT_FILE = "FirefliesPOIData.asset";

    public float lerpTime = 5f;

    public static FirefliesPOIMetaData CreateAsset()
    {
        return AssetUtilities.CreateAsset<FirefliesPOIMetaData>(DEFAULT_FILE, NATIVE_FOLDER);
    }
}
