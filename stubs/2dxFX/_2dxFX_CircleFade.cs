// Stand-in for 2DxFX's circle fade effect: it keeps the effect's settings; no shader is drawn here.
using UnityEngine;

public class _2dxFX_CircleFade : MonoBehaviour
{
    /// <summary>
    /// How far the circular fade reaches.
    /// </summary>
    public float _Offset;
}
