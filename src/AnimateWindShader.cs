/*
 * Drives a material vector from four animation curves: Start wraps each curve in an AnimatedFloat
 * and starts it, then every frame Update packs their current values into a Vector4 and writes it
 * to the renderer material's _WaveAndDistance property.
 */
using UnityEngine;

public class AnimateWindShader : MonoBehaviour
{
    /// <summary>
    /// Each curve defaults to a flat line at 1 over 0 to 1, so an untouched curve feeds a constant
    /// 1 into its component.
    /// </summary>
    public AnimationCurve x = AnimationCurve.Linear(0, 1, 1, 1);
    public AnimationCurve y = AnimationCurve.Linear(0, 1, 1, 1);
    public AnimationCurve z = AnimationCurve.Linear(0, 1, 1, 1);
    public AnimationCurve w = AnimationCurve.Linear(0, 1, 1, 1);

    private AnimatedFloat xFloat;
    private AnimatedFloat yFloat;
    private AnimatedFloat zFloat;
    private AnimatedFloat wFloat;

    Renderer rend;
    
    void Start()
    {
        xFloat = new AnimatedFloat(x, false, true);
        yFloat = new AnimatedFloat(y, false, true);
        zFloat = new AnimatedFloat(z, false, true);
        wFloat = new AnimatedFloat(w, false, true);

        xFloat.Start();
        yFloat.Start();
        zFloat.Start();
        wFloat.Start();

        rend = GetComponent<Renderer>();
    }

    void Update()
    {
        Vector4 animationWave = new Vector4(xFloat.value, yFloat.value, zFloat.value, wFloat.value);
        rend.material.SetVector("_WaveAndDistance", animationWave);
    }
}
