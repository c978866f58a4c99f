using UnityEngine;

/// <summary>
/// Controls a light that can emit from a point source and fade out radially.
/// </summary>
public class NoxGateLight : MonoBehaviour
{
    /// <summary>
    /// The longer side of darknessSize always maps to this many pixels, and the shorter side is
    /// scaled in proportion.
    /// </summary>
    private const int DEFAULT_TEXTURE_DIMENSIONS = 4096;

    #region Public Fields
    public Color32 darknessColor = new Color32(0, 0, 0, 255);
    public Color32 lightColor = new Color32(255, 255, 255, 50);
    public float gradientOuterRadius = 20, gradientInnerRadius = 5;
    #endregion

    #region Serialized Fields
    /// <summary>
    /// These are world units. With the defaults of 70 by 80, the height is the longer side, so the
    /// texture is about 3584 by 4096 at 51.2 pixels per unit.
    /// </summary>
    [SerializeField] private Vector2 darknessSize = new Vector2(70, 80);
    #endregion

    #region Private Fields
    private Texture2D tex;
    /// <summary>
    /// Current light position (in texture space).
    /// </summary>
    private int currentCutoutX, currentCutoutY;
    /// <summary>
    /// Outer radius of gradient (in texture space).
    /// </summary>
    private int currentOuterRadius;
    /// <summary>
    /// Inner radius of gradient (in texture space).
    /// </summary>
    private int currentInnerRadius;
    /// <summary>
    /// This stops ResetTexture from repainting more than once while the light stays out of range.
    /// UpdateCutoutTexture clears it again.
    /// </summary>
    private bool wasTextureJustReset;
    private SpriteRenderer cachedRenderer;
    private Sprite sprite;
    /// <summary>
    /// The last modified rectangle of the light texture.
    /// </summary>
    private RectInt texArea;
    #endregion

    #region Unity Events
    private void Start()
    {
        cachedRenderer = GetComponent<SpriteRenderer>();
        InitializeTexture();
        RefreshSprite();

        // The texture is only updated per frame while the helper object is spawned. OnBloxDespawn
        // removes the handler and returns the overlay to full darkness.
        Singletons.noxBlox.blox.onSpawn += OnBloxSpawn;
        Singletons.noxBlox.blox.onUnspawn += OnBloxDespawn;
    }

    private void OnDestroy()
    {
        Singletons.noxBlox.blox.onSpawn -= OnBloxSpawn;
        Singletons.noxBlox.blox.onUnspawn -= OnBloxDespawn;
        // The handler is also removed here, because destruction can happen while the helper object
        // is still spawned.
        Singletons.gameUpdate.onUpdate -= OnUpdateTexture;
    }
    #endregion

    private void InitializeTexture()
    {
        // Start off with a texture with relatively high resolution, choosing a dynamic dimension to
        // size it based on the relevant darknessSize dimension. Less detail is mapped onto the
        // other, possibly smaller dimension.
        CalculateTextureSize(out int width, out int height, out float unitsToPx);

        // Set it up as a fully dark texture.
        Color32[] cols = new Color32[width * height];
        tex = new Texture2D(width, height, TextureFormat.BGRA32, false);
        int count = tex.width * tex.height;
        for (int i = 0; i < count; ++i)
            cols[i] = darknessColor;

        tex.SetPixels32(cols);
        tex.Apply();
    }

    private void RefreshSprite()
    {
        if (sprite != null)
        {
            // Each refresh builds a new sprite over the same texture, so the old one is destroyed
            // to avoid piling up sprite objects.
            Destroy(sprite);
        }

        // The pixels per unit must match the size the texture was built at, or the sprite will not
        // cover darknessSize in world units.
        CalculateTextureSize(out int width, out int height, out float unitsToPx);
        sprite = Sprite.Create(tex, new Rect(Vector2.zero, new Vector2(tex.width, tex.height)), new Vector2(0.5f, 0.5f), unitsToPx);
        cachedRenderer.sprite = sprite;
    }

    private void OnBloxSpawn(BloxControlMode mode)
    {
        Singletons.gameUpdate.onUpdate += OnUpdateTexture;
    }

    private void OnBloxDespawn()
    {
        Singletons.gameUpdate.onUpdate -= OnUpdateTexture;
        ResetTexture();
    }

    /// <summary>
    /// Return the texture to its original state of full darkness.
    /// </summary>
    private void ResetTexture()
    {
        // Repeated calls do nothing until UpdateCutoutTexture draws a light again.
        if (wasTextureJustReset)
        {
            return;
        }
        wasTextureJustReset = true;
        currentCutoutX = 0;
        currentCutoutY = 0;
        currentOuterRadius = 0;
        currentInnerRadius = 0;
        
        // The rect has zero size right after a reset or before the first light, so there are no
        // pixels to repaint.
        if (texArea.width > 0 && texArea.height > 0)
        {
            // Update pixels in light area to be all-dark.
            Color32[] force = new Color32[texArea.width * texArea.height];
            for (int x = 0; x < texArea.width; ++x)
            {
                for (int y = 0; y < texArea.height; ++y)
                {
                    int index = x + y * texArea.width;
                    force[index] = darknessColor;
                }
            }
            tex.SetPixels32(texArea.x, texArea.y, texArea.width, texArea.height, force);
            
            // Apply change.
            tex.Apply();
        }

        // Reset texture area.
        texArea.x = 0;
        texArea.y = 0;
        texArea.width = 0;
        texArea.height = 0;
    }

    private void OnUpdateTexture(float deltaTime)
    {
        CalculatePositionalValues(Singletons.noxBlox.blox.transform.position, out int x, out int y, out int outerRadius, out int innerRadius, out int textureWidth, out int textureHeight);

        // A light whose centre lies more than one outer radius outside the texture cannot touch
        // any pixel, so the overlay simply stays dark.
        if (x < -outerRadius || y < -outerRadius ||
            x > tex.width + outerRadius || y > tex.height + outerRadius)
        {
            ResetTexture();
        }
        else
        {
            if (textureWidth < 1 || textureHeight < 1)
            {
                ResetTexture();
            }
            else
            {
                UpdateCutoutTexture(x, y, outerRadius, innerRadius, textureWidth, textureHeight);
            }
        }
    }

    private void CalculateTextureSize(out int textureWidth, out int textureHeight, out float unitsToPx)
    {
        if (darknessSize.x >= darknessSize.y)
        {
            // Example: for 80 by 70, unitsToPx is 4096 / 80 = 51.2, so the width is 4096 and the
            // height is round(51.2 * 70) = 3584.
            unitsToPx = DEFAULT_TEXTURE_DIMENSIONS / darknessSize.x;
            textureWidth = DEFAULT_TEXTURE_DIMENSIONS;
            textureHeight = Mathf.RoundToInt(unitsToPx * darknessSize.y);
        }
        else
        {
            unitsToPx = DEFAULT_TEXTURE_DIMENSIONS / darknessSize.y;
            textureWidth = Mathf.RoundToInt(unitsToPx * darknessSize.x);
            textureHeight = DEFAULT_TEXTURE_DIMENSIONS;
        }
    }

    /// <summary>
    /// Calculates the light's adjusted relative position and the gradient's radii relative to the darkness size.
    /// </summary>
    /// <param name="pos">World position</param>
    /// <param name="x">X Position of where to update darkness mask. Relative to the cutout area.</param>
    /// <param name="y">Y Position of where to update darkness mask. Relative to the cutout area.</param>
    /// <param name="outerRadius">Outer radius.</param>
    /// <param name="innerRadius">Inner radius.</param>
    /// <param name="textureWidth">Required width of darkness texture.</param>
    /// <param name="textureHeight">Required height of darkness texture.</param>
    private void CalculatePositionalValues(Vector2 pos, out int x, out int y, out int outerRadius, out int innerRadius, out int textureWidth, out int textureHeight)
    {
        CalculateTextureSize(out textureWidth, out textureHeight, out float unitsToPx);
        // The sprite pivot is centred, so the texture's origin is the overlay's bottom-left corner
        // in world space.
        float bottomLeftX = transform.position.x - darknessSize.x / 2;
        float bottomLeftY = transform.position.y - darknessSize.y / 2;

        // Example: a light at the overlay centre gives x = 0.5 * textureWidth.
        x = Mathf.RoundToInt((pos.x - bottomLeftX) / darknessSize.x * textureWidth);
        y = Mathf.RoundToInt((pos.y - bottomLeftY) / darknessSize.y * textureHeight);

        // The radii are converted with the same unitsToPx factor, so a radius of 20 units becomes
        // round(20 * 51.2) = 1024 pixels.
        outerRadius = Mathf.RoundToInt(gradientOuterRadius * unitsToPx);
        innerRadius = Mathf.RoundToInt(gradientInnerRadius * unitsToPx);
    }

    /// <summary>
    /// Updates the darkness texture to render a light. If the size of the
    /// texture has changed, it is recreated with its new size.
    /// </summary>
    /// <param name="x">X Position of light in texture space.</param>
    /// <param name="y">Y Position of light in texture space.</param>
    /// <param name="outerRad">Outer radius of gradient in texture space.</param>
    /// <param name="innerRad">Inner radius of gradient in texture space.</param>
    /// <param name="textureWidth">Required width of texture.</param>
    /// <param name="textureHeight">Required height of texture.</param>
    private void UpdateCutoutTexture(int x, int y, int outerRad, int innerRad, int textureWidth, int textureHeight)
    {
        // If nothing has changed since the last frame, the upload is skipped.
        if (x == currentCutoutX && y == currentCutoutY
            && outerRad == currentOuterRadius && innerRad == currentInnerRadius
            && textureWidth == tex.width && textureHeight == tex.height)
        {
            return;
        }
        wasTextureJustReset = false;
        currentCutoutX = x;
        currentCutoutY = y;
        currentOuterRadius = outerRad;
        currentInnerRadius = innerRad;

        // The size changes only when darknessSize has been edited. In that case the whole texture
        // is rebuilt and the sprite is made again.
        if (textureWidth != tex.width || textureHeight != tex.height)
        {
            // Store current texture area.
            texArea = GetCurrentTextureArea();

            // Resize light texture.
            Color32[] cols = new Color32[textureWidth * textureHeight];
            tex.Resize(textureWidth, textureHeight, TextureFormat.BGRA32, false);

            // Update full texture.
            tex.SetPixels32(
                LightfallUtilities.RadialGradient32(
                    currentCutoutX,
                    currentCutoutY,
                    currentOuterRadius,
                    currentInnerRadius,
                    textureWidth,
                    textureHeight,
                    darknessColor,
                    lightColor,
                    cols,
                Color32.Lerp));
            tex.Apply();

            // Refresh sprite to match new texture.
            RefreshSprite();
        }
        else
        {
            // Get relevant texture area.
            RectInt t = texArea;

            // Get new texture area.
            texArea = GetCurrentTextureArea();

            // Encapsulate both texture areas.
            t.Encapsulate(texArea);

            // Make texture area relative to texture space.
            int texX = currentCutoutX - t.x;
            int texY = currentCutoutY - t.y;

            // Update relevant portion of the full texture.
            Color32[] cols = new Color32[t.width * t.height];
            tex.SetPixels32(t.x, t.y, t.width, t.height,
                LightfallUtilities.RadialGradient32(texX, texY, currentOuterRadius, currentInnerRadius, t.width, t.height, darknessColor, lightColor, cols, Color32.Lerp));
            tex.Apply();
        }
    }

    private RectInt GetCurrentTextureArea()
    {
        // The square has a side of twice the outer radius, centred on the light. Clamping to the
        // texture bounds shrinks it by however far it overhangs.
        RectInt t = new RectInt(currentCutoutX - currentOuterRadius, currentCutoutY - currentOuterRadius, currentOuterRadius * 2, currentOuterRadius * 2);

        if (t.x < 0)
        {
            t.width += t.x;
            t.x = 0;
        }
        if (t.y < 0)
        {
            t.height += t.y;
            t.y = 0;
        }
        if (t.x + t.width > tex.width)
        {
            t.width = tex.width - t.x;
        }
        if (t.y + t.height > tex.height)
        {
            t.height = tex.height - t.y;
        }

        return t;
    }
}
