/*
 * Gives a sprite or, failing that, a UI Image on the same object a smoke shader effect. It does
 * this by giving the renderer a material that uses the "2DxFX/Standard/Smoke" shader and copying
 * the inspector values into that material. OnEnable looks up the shader property IDs and the
 * renderer, then either builds a new temporary material or takes ForceMaterial, and binds a
 * repeating texture loaded from Resources. Update, also reachable through CallUpdate, uses
 * ShaderChange to switch between ForceMaterial and a temporary material, then pushes the alpha,
 * values and colors while ActiveChange is set. OnDisable, and OnDestroy only in the editor outside
 * play mode, put back a plain Sprites/Default material.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[AddComponentMenu("2DxFX/Standard/Smoke")]
[Serializable]
public class _2dxFX_Smoke : MonoBehaviour
{
    private const string SPRITES_DEFAULT = "Sprites/Default";
    private const string FX_SMOKE = "_2dxFX_SmokeTXT";
    private const string MAIN_TEX2 = "_MainTex2";
    /// <summary>
    /// Gates the per-frame property writes in Update; OnEnable sets it back to true whenever no
    /// ForceMaterial is assigned.
    /// </summary>
    [HideInInspector] public bool ActiveChange = true;
    /// <summary>
    /// When assigned, this material is used instead of a generated one, and its shader is
    /// overwritten with the smoke shader.
    /// </summary>
    [HideInInspector] public Material ForceMaterial;
    [HideInInspector] public Texture2D __MainTex2;
    [HideInInspector] public float _Value4;
    [HideInInspector] public bool _AutoScrollX = false;
    [HideInInspector] [Range(0.0f, 10)] public float _AutoScrollSpeedX = 0f;
    [HideInInspector] public bool _AutoScrollY = false;
    [HideInInspector] [Range(0.0f, 10)] public float _AutoScrollSpeedY = 0f;
    [HideInInspector] private float _AutoScrollCountX = 0f;
    [HideInInspector] private float _AutoScrollCountY = 0f;

    /// <summary>
    /// 0 means the generated material is in use, or ForceMaterial is waiting to be applied; 1 means
    /// ForceMaterial has been applied. Update flips it in both directions.
    /// </summary>
    [HideInInspector] public int ShaderChange;
    /// <summary>
    /// These IDs are filled only in OnEnable, so Update depends on OnEnable having run first.
    /// </summary>
    private int ID_ALPHA;
    private int ID_VALUE1;
    private int ID_VALUE2;
    private int ID_VALUE3;
    private int ID_VALUE4;
    private int ID_COLOR1;
    private int ID_COLOR2;

    private SpriteRenderer cachedSpriteRenderer;
    /// <summary>
    /// Created once and kept across enable cycles; it is the material restored when the effect is
    /// switched off.
    /// </summary>
    private Material defaultMaterial;
    private Image CanvasImage;

    private string shader = "2DxFX/Standard/Smoke";
    /// <summary>
    /// Generated material owned by this component; Update destroys it before assigning a
    /// replacement.
    /// </summary>
    private Material tempMaterial;
    /// <summary>
    /// Sent to the shader inverted, so 1 arrives as 0 and 0.25 arrives as 0.75.
    /// </summary>
    [HideInInspector] [Range(0.0f, 1f)] public float _Alpha = 1;
    [HideInInspector] [Range(64.0f, 256f)] public float _Value1 = 64;
    /// <summary>
    /// Update rewrites an exact 1 as 0.995 in this field before sending it.
    /// </summary>
    [HideInInspector] [Range(0.0f, 1f)] public float _Value2 = 1;
    [HideInInspector] [Range(0.0f, 1f)] public float _Value3 = 1;
    [HideInInspector] public Color _Color1 = new Color(1, 0, 1, 1);
    [HideInInspector] public Color _Color2 = new Color(1, 1, 1, 1);

    /// <summary>
    /// Looks up the Image early so Start can bind the texture; later callbacks repeat the lookup if
    /// it is still unset.
    /// </summary>
    private void Awake() {
        if (gameObject.GetComponent<Image>() != null) {
            CanvasImage = gameObject.GetComponent<Image>();
        }
    }

    // Use this for initialization
    private void Start() {
        // Setting ShaderChange to 0 means a ForceMaterial that is already assigned gets applied
        // again on the next Update.
        __MainTex2 = Resources.Load(FX_SMOKE) as Texture2D;
        ShaderChange = 0;

        if (cachedSpriteRenderer != null) {
            // The texture goes onto whichever material the renderer currently holds; the sprite
            // renderer is checked first.
            cachedSpriteRenderer.sharedMaterial.SetTexture(MAIN_TEX2, __MainTex2);
        }
        else if (CanvasImage != null) {
            CanvasImage.material.SetTexture(MAIN_TEX2, __MainTex2);
        }
    }

    /// <summary>
    /// Lets other code run the Update logic outside the normal frame loop.
    /// </summary>
    public void CallUpdate() {
        Update();
    }

    // Update is called once per frame
    private void Update() {
        // Switch to ForceMaterial: the temporary material is destroyed, ForceMaterial is assigned,
        // then its flags are cleared and its shader is replaced.
        if (ShaderChange == 0 && ForceMaterial != null) {
            ShaderChange = 1;

            if (tempMaterial != null) {
                DestroyImmediate(tempMaterial);
            }

            if (cachedSpriteRenderer != null) {
                cachedSpriteRenderer.sharedMaterial = ForceMaterial;
            }
            else if (CanvasImage != null) {
                CanvasImage.material = ForceMaterial;
            }

            ForceMaterial.hideFlags = HideFlags.None;
            ForceMaterial.shader = Shader.Find(shader);
        }

        // ForceMaterial was cleared after being applied, so a new temporary material takes its
        // place and the flag returns to 0.
        if (ForceMaterial == null && ShaderChange == 1) {
            if (tempMaterial != null) {
                DestroyImmediate(tempMaterial);
            }
            tempMaterial = new Material(Shader.Find(shader) as Shader);
            tempMaterial.hideFlags = HideFlags.None;

            if (cachedSpriteRenderer != null) {
                cachedSpriteRenderer.sharedMaterial = tempMaterial;
            }
            else if (CanvasImage != null) {
                CanvasImage.material = tempMaterial;
            }

            ShaderChange = 0;
        }

        // Pushes values into the shared material, so every renderer that shares it sees the
        // changes too.
        if (ActiveChange) {
            if (cachedSpriteRenderer != null) {
                if (_Value2 == 1) {
                    _Value2 = 0.995f;
                }
                // For example, _Alpha 1 sends 0 and _Alpha 0 sends 1.
                cachedSpriteRenderer.sharedMaterial.SetFloat(ID_ALPHA, 1 - _Alpha);
                cachedSpriteRenderer.sharedMaterial.SetFloat(ID_VALUE1, _Value1);
                cachedSpriteRenderer.sharedMaterial.SetFloat(ID_VALUE2, _Value2);
                cachedSpriteRenderer.sharedMaterial.SetFloat(ID_VALUE3, _Value3);
                cachedSpriteRenderer.sharedMaterial.SetFloat(ID_VALUE4, _Value4);
                cachedSpriteRenderer.sharedMaterial.SetColor(ID_COLOR1, _Color1);
                cachedSpriteRenderer.sharedMaterial.SetColor(ID_COLOR2, _Color2);
            }
            else if (CanvasImage != null) {
                if (_Value2 == 1) {
                    _Value2 = 0.995f;
                }
                CanvasImage.material.SetFloat(ID_ALPHA, 1 - _Alpha);
                CanvasImage.material.SetFloat(ID_VALUE1, _Value1);
                CanvasImage.material.SetFloat(ID_VALUE2, _Value2);
                CanvasImage.material.SetFloat(ID_VALUE3, _Value3);
                CanvasImage.material.SetFloat(ID_VALUE4, _Value4);
                CanvasImage.material.SetColor(ID_COLOR1, _Color1);
                CanvasImage.material.SetColor(ID_COLOR2, _Color2);
            }
        }
    }

    /// <summary>
    /// The Image lookup is repeated here because Awake may not have found it.
    /// </summary>
    private void OnDestroy() {
        if (gameObject.GetComponent<Image>() != null &&
            CanvasImage == null) {
            CanvasImage = gameObject.GetComponent<Image>();
        }

        // Restores the material only while editing outside play mode, and only if the GameObject's
        // own active flag is set.
        if (!Application.isPlaying) {
            if (Application.isEditor) {
                if (tempMaterial != null) {
                    DestroyImmediate(tempMaterial);
                }

                if (gameObject.activeSelf) {
                    if (defaultMaterial != null) {
                        if (cachedSpriteRenderer != null) {
                            cachedSpriteRenderer.sharedMaterial = defaultMaterial;
                            cachedSpriteRenderer.sharedMaterial.hideFlags = HideFlags.None;
                        }
                        else if (CanvasImage != null) {
                            CanvasImage.material = defaultMaterial;
                            CanvasImage.material.hideFlags = HideFlags.None;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Restores the default material when the GameObject's own active flag is still set; a parent
    /// being deactivated leaves that flag set.
    /// </summary>
    private void OnDisable() {
        if (gameObject.GetComponent<Image>() != null &&
            CanvasImage == null) {
            CanvasImage = gameObject.GetComponent<Image>();
        }

        if (gameObject.activeSelf) {
            if (defaultMaterial != null) {
                if (cachedSpriteRenderer != null) {
                    cachedSpriteRenderer.sharedMaterial = defaultMaterial;
                    cachedSpriteRenderer.sharedMaterial.hideFlags = HideFlags.None;
                }
                else if (CanvasImage != null) {
                    CanvasImage.material = defaultMaterial;
                    CanvasImage.material.hideFlags = HideFlags.None;
                }
            }
        }
    }

    private void OnEnable() {
        // Converts the property names to integer IDs once, so Update does not look up strings
        // every frame.
        ID_ALPHA = Shader.PropertyToID("_Alpha");
        ID_VALUE1 = Shader.PropertyToID("_Value1");
        ID_VALUE2 = Shader.PropertyToID("_Value2");
        ID_VALUE3 = Shader.PropertyToID("_Value3");
        ID_VALUE4 = Shader.PropertyToID("_Value4");
        ID_COLOR1 = Shader.PropertyToID("_Color1");
        ID_COLOR2 = Shader.PropertyToID("_Color2");

        // Either renderer may be missing. Every branch tries the SpriteRenderer first and uses the
        // Image only when there is no SpriteRenderer.
        cachedSpriteRenderer = GetComponent<SpriteRenderer>();

        if (gameObject.GetComponent<Image>() != null &&
            CanvasImage == null) {
            CanvasImage = gameObject.GetComponent<Image>();
        }

        // Built only the first time, so repeated enables reuse the same fallback material.
        if (defaultMaterial == null) {
            defaultMaterial = new Material(Shader.Find(SPRITES_DEFAULT));
        }

        // With no ForceMaterial, a new temporary material with the smoke shader is created;
        // otherwise ForceMaterial gets the shader and is assigned directly.
        if (ForceMaterial == null) {
            ActiveChange = true;
            tempMaterial = new Material(Shader.Find(shader) as Shader);
            tempMaterial.hideFlags = HideFlags.None;

            if (cachedSpriteRenderer != null) {
                cachedSpriteRenderer.sharedMaterial = tempMaterial;
            }
            else if (CanvasImage != null) {
                CanvasImage.material = tempMaterial;
            }
            __MainTex2 = Resources.Load(FX_SMOKE) as Texture2D;
        }
        else {
            ForceMaterial.shader = Shader.Find(shader);
            ForceMaterial.hideFlags = HideFlags.None;

            if (cachedSpriteRenderer != null) {
                cachedSpriteRenderer.sharedMaterial = ForceMaterial;
            }
            else if (CanvasImage != null) {
                CanvasImage.material = ForceMaterial;
            }
            __MainTex2 = Resources.Load(FX_SMOKE) as Texture2D;
        }

        // A Unity object null check: it skips binding when the resource failed to load. Repeat
        // wrapping lets texture coordinates outside 0 to 1 tile.
        if (__MainTex2) {
            __MainTex2.wrapMode = TextureWrapMode.Repeat;
            if (cachedSpriteRenderer != null) {
                cachedSpriteRenderer.sharedMaterial.SetTexture(MAIN_TEX2, __MainTex2);
            }
            else if (gameObject.GetComponent<Image>() != null) {
                CanvasImage.material.SetTexture(MAIN_TEX2, __MainTex2);
            }
        }
    }
}
