/*
 * Tints every renderer in the hierarchy with one color and can restore their original colors.
 * Awake records each renderer's starting color from the named shader property, or from the
 * material's main color when the name is empty. Update reapplies the tint every frame while doTint
 * is on, and once more when it turns off, which writes the recorded colors back.
 */
using UnityEngine;
using System.Collections.Generic;

public class TintChildrenRenderers : MonoBehaviour { 
    public Color color = Color.white;
    public bool doTint;
    public bool tintAlphaOnly;
    public string shaderProperty = "_Color";

    private bool wasTinting;
    private List<InitialData> data;

    private void Awake() {
        List<Renderer> arr = this.GetComponentsInHierarchy<Renderer>();
        data = new List<InitialData>(arr.Count);
        for (int i = 0; i < arr.Count; ++i) {
            if (arr[i] == null) {
                continue;
            }
            // Read only once; later changes to shaderProperty switch which property RefreshTint
            // writes, but not which colors were recorded.
            Color rendererColor = string.IsNullOrEmpty(shaderProperty) ? arr[i].material.color : arr[i].material.GetColor(shaderProperty);
            data.Add(new InitialData() { 
                renderer = arr[i],
                color = rendererColor
            });
        }
    }

    // Use this for initialization
    private void Start() {
        // Primes wasTinting so that Update's change check only reacts to later toggles.
        wasTinting = doTint;
        RefreshTint();
    }

    // Update is called once per frame
    private void Update () {
	    // Reapplying each frame keeps changes to color visible while tinting, and the change check
	    // restores the originals in the frame doTint turns off.
	    if (doTint || wasTinting != doTint) { 
            wasTinting = doTint;
            RefreshTint();
        }
	}

    public void RefreshTint() { 
        if (string.IsNullOrEmpty(shaderProperty)) {
            for (int i = 0; i < data.Count; ++i) { 
                if (data[i].renderer == null) {
                    continue;
                }
                if (doTint) {
                    // Alpha-only keeps the recorded RGB and takes the tint's alpha; for example, a
                    // recorded (1, 0, 0, 1) with a tint of (0, 0, 1, 0.5) gives (1, 0, 0, 0.5).
                    if (tintAlphaOnly) {
                        Color newColor = data[i].color;
                        newColor.a = color.a;
                        data[i].renderer.material.color = newColor;
                    } else {
                        data[i].renderer.material.color = color;
                    }
                } else {
                    data[i].renderer.material.color = data[i].color;
                }
            }
        } else {
            for (int i = 0; i < data.Count; ++i) {
                if (data[i].renderer == null) {
                    continue;
                }
                if (doTint) {
                    if (tintAlphaOnly) {
                        Color newColor = data[i].color;
                        newColor.a = color.a;
                        data[i].renderer.material.SetColor(shaderProperty, newColor);
                    } else {
                        data[i].renderer.material.SetColor(shaderProperty, color);
                    }
                } else {
                    data[i].renderer.material.SetColor(shaderProperty, data[i].color);
                }
            }
        }
    }

    public class InitialData { 
        public Renderer renderer;
        public Color color;
    }
}
