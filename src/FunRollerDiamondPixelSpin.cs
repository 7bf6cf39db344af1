/*
 * Swaps the Image's material for a per-instance material built from a pixel-spin shader. While
 * spinning, it advances a texel offset every frame and writes it to that material. EnsureMaterial
 * creates the material lazily and is called from Awake, OnEnable and SetSpinning, so SetSpinning
 * works even if it runs first. ApplySpriteUvBounds passes the sprite's normalized texture rect to
 * the shader. OnDestroy puts back the original material and destroys the runtime one.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fun-roller helper: draws a moving pixel-block overlay on top of the reel
/// diamond sprite while the reel is spinning.
/// </summary>
[RequireComponent(typeof(Image))]
public class FunRollerDiamondPixelSpin : MonoBehaviour
{
    /// <summary>
    /// Texels per second; at 120 and a 60 fps frame the offset grows by about 2 each frame.
    /// </summary>
    [SerializeField] private float pixelsPerSecond = 120f;
    [SerializeField] private float pixelBlockSize = 2f;
    [SerializeField, Range(0f, 1f)] private float effectStrength = 0.72f;

    private Image targetImage;
    private Material runtimeMaterial;
    private Material originalMaterial;
    /// <summary>
    /// Builds up while spinning and returns to zero when spinning stops.
    /// </summary>
    private float pixelOffset;
    private bool isSpinning;

    private static readonly int PixelOffsetTexelsId = Shader.PropertyToID("_PixelOffsetTexels");
    private static readonly int PixelBlockSizeId = Shader.PropertyToID("_PixelBlockSize");
    private static readonly int EffectStrengthId = Shader.PropertyToID("_EffectStrength");
    private static readonly int SpriteUvMinMaxId = Shader.PropertyToID("_SpriteUVMinMax");

    private void Awake()
    {
        EnsureMaterial();
        SetSpinning(false);
    }

    private void OnEnable()
    {
        EnsureMaterial();
        ApplySpriteUvBounds();
    }

    private void Update()
    {
        if (!isSpinning || runtimeMaterial == null)
        {
            return;
        }

        pixelOffset += pixelsPerSecond * Time.deltaTime;
        runtimeMaterial.SetFloat(PixelOffsetTexelsId, pixelOffset);
    }

    private void OnDisable()
    {
        SetSpinning(false);
    }

    private void OnDestroy()
    {
        // Restores the original only while the Image still holds the runtime material, so a
        // material assigned later is left alone.
        if (targetImage != null && targetImage.material == runtimeMaterial)
        {
            targetImage.material = originalMaterial;
        }

        if (runtimeMaterial != null)
        {
            // Created at runtime with new Material, so it is destroyed here explicitly.
            Destroy(runtimeMaterial);
        }
    }

    public void SetSpinning(bool spinning)
    {
        EnsureMaterial();
        isSpinning = spinning;

        if (!isSpinning)
        {
            pixelOffset = 0f;
        }

        if (runtimeMaterial != null)
        {
            runtimeMaterial.SetFloat(PixelOffsetTexelsId, pixelOffset);
        }
    }

    private void EnsureMaterial()
    {
        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
            // Captured once, before the runtime material replaces it, so OnDestroy can restore it.
            originalMaterial = targetImage.material;
        }

        if (runtimeMaterial != null)
        {
            return;
        }

        // If neither lookup finds the shader, runtimeMaterial stays null, every method skips the
        // effect, and the next call tries again.
        Shader shader = Resources.Load<Shader>("Shaders/FunRollerDiamondPixelSpin");
        if (shader == null)
        {
            shader = Shader.Find("UI/FunRollerDiamondPixelSpin");
        }

        if (shader == null)
        {
            Debug.LogWarning("[FunRollerDiamondPixelSpin] Shader UI/FunRollerDiamondPixelSpin was not found.");
            return;
        }

        runtimeMaterial = new Material(shader)
        {
            name = "FunRollerDiamondPixelSpin_Runtime"
        };
        // Clamped so the block size is never below 1.
        runtimeMaterial.SetFloat(PixelBlockSizeId, Mathf.Max(1f, pixelBlockSize));
        runtimeMaterial.SetFloat(EffectStrengthId, effectStrength);
        targetImage.material = runtimeMaterial;
        ApplySpriteUvBounds();
    }

    private void ApplySpriteUvBounds()
    {
        if (runtimeMaterial == null || targetImage == null || targetImage.sprite == null)
        {
            return;
        }

        Texture texture = targetImage.sprite.texture;
        if (texture == null || texture.width <= 0 || texture.height <= 0)
        {
            return;
        }

        Rect rect = targetImage.sprite.textureRect;
        // A 64x32 rect at (128, 0) in a 256x256 texture gives (0.5, 0, 0.75, 0.125).
        Vector4 uvMinMax = new Vector4(
            rect.xMin / texture.width,
            rect.yMin / texture.height,
            rect.xMax / texture.width,
            rect.yMax / texture.height);

        runtimeMaterial.SetVector(SpriteUvMinMaxId, uvMinMax);
        // Rewritten on each call, so field values changed since creation apply at the next
        // OnEnable.
        runtimeMaterial.SetFloat(PixelBlockSizeId, Mathf.Max(1f, pixelBlockSize));
        runtimeMaterial.SetFloat(EffectStrengthId, effectStrength);
    }
}
