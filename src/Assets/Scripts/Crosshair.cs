/*
 * Shows a UI crosshair whose sprite, pixel offset, pivot and size come from a table indexed by the
 * CrosshairStyle value, plus an optional text label. The public style overload resizes the table
 * to the enum's value count, then passes the chosen entry to the private overload, which lays out
 * the Image's RectTransform.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Crosshair : MonoBehaviour
{
    /// <summary>
    /// Required: while unassigned, the private SetCrosshair logs an error and changes nothing.
    /// </summary>
    [SerializeField] private Image crosshairImage;
    
    [Tooltip("Multiplier applied to the sprite's native pixel size")]
    [SerializeField] private float sizeMultiplier = 2f;
    [SerializeField] private Transform crosshairAnchor;
    public Transform CrosshairAnchor => crosshairAnchor;
    
    /// <summary>
    /// The enum's integer value is the index; offset is the anchored position in pixels.
    /// </summary>
    [SerializeField] SpriteEntry[] crosshairSprites;
    [System.Serializable] public struct SpriteEntry
    {
        public Sprite sprite;
        public Vector2Int offset;
    }
    
    [SerializeField] private TMP_Text crosshairText;

    /// <summary>
    /// Runs in the editor when inspector values change, so the table follows the style count as the
    /// enum changes.
    /// </summary>
    private void OnValidate()
    {
        EnsureSpriteArraySize();
    }

    public void SetCrosshair(CrosshairStyle style, float rotationDegrees = 0f)
    {
        EnsureSpriteArraySize();

        int index = (int)style;
        if (index >= 0 && index < crosshairSprites.Length)
        {
            var entry = crosshairSprites[index];
            SetCrosshair(entry.sprite, entry.offset, rotationDegrees);
        }
        else
        {
            // A style outside the table clears the sprite and collapses the rect.
            SetCrosshair(null, Vector2Int.zero, rotationDegrees);
        }
    }

    public void SetCrosshairText(string text)
    {
        if (crosshairText != null)
        {
            crosshairText.text = text;
        }
    }

    private void SetCrosshair(Sprite sprite, Vector2Int offset, float rotationDegrees)
    {
        if (crosshairImage == null)
        {
            Debug.LogError("Crosshair Image reference is not assigned!", this);
            return;
        }

        crosshairImage.sprite = sprite;

        RectTransform rt = crosshairImage.rectTransform;

        // Apply pixel offset
        rt.anchoredPosition = new Vector2(offset.x, offset.y);

        // Apply rotation (Zero = original direction)
        rt.localRotation = Quaternion.Euler(0, 0, rotationDegrees);

        if (sprite != null)
        {
            // Match pivot to Sprite so rotation happens around the intended point
            Vector2 normalizedPivot = new Vector2(
                sprite.pivot.x / sprite.rect.width,
                sprite.pivot.y / sprite.rect.height
            );
            // sprite.pivot is in pixels, so dividing by the rect size gives RectTransform's 0-1
            // pivot: pivot (16,16) on a 32x32 sprite gives (0.5,0.5). With sizeMultiplier 2 that
            // sprite gets a 64x64 rect.
            rt.pivot = normalizedPivot;

            // Apply size multiplier
            rt.sizeDelta = new Vector2(
                sprite.rect.width * sizeMultiplier,
                sprite.rect.height * sizeMultiplier
            );

            crosshairImage.preserveAspect = true;
        }
        else
        {
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
        }
    }

    private void EnsureSpriteArraySize()
    {
        int styleCount = System.Enum.GetValues(typeof(CrosshairStyle)).Length;

        if (crosshairSprites == null || crosshairSprites.Length != styleCount)
        {
            // Array.Resize allocates when null, keeps entries up to the new length and fills added
            // ones with a null sprite and zero offset.
            System.Array.Resize(ref crosshairSprites, styleCount);
        }
    }
}
