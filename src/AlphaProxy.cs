/*
 * Keeps a SpriteRenderer's alpha in step with an inspector value, also in edit mode, and offers a
 * static helper that pushes one alpha value down a whole transform hierarchy.
 */
using UnityEngine;

[ExecuteInEditMode]
public class AlphaProxy : MonoBehaviour
{
    private SpriteRenderer spriteRenderer;

		[Range(0,1)]
		public float alpha = 1;

    void Start()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

		void Update()
		{
			// The renderer colour is written only when the value differs, so it is not reassigned
			// every frame.
			if(spriteRenderer.color.a != alpha)
			{
				SetAlpha(alpha);
			}
		}

    void SetAlpha(float alpha)
    {
        var color = spriteRenderer.color;
        color.a = alpha;
        spriteRenderer.color = color;
    }

    public static void SetAllToAlpha(Transform transform, float alpha)
    {
        var alphaProxy = transform.GetComponent<AlphaProxy>();
        if(alphaProxy != null) { alphaProxy.alpha = alpha; }

        foreach(Transform childTransform in transform)
        {
            SetAllToAlpha(childTransform,alpha);
        }
    }
}
