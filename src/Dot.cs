/*
 * Draws one map marker as two stacked sprite renderers under a root parented to the map's
 * over-layer, both showing one circle sprite that is generated once and shared. The constructor
 * builds them, Set is called on every refresh to place, size and tint them, and Destroy removes
 * the root together with both renderers. The owner writes LastSeen so it can find the dots it did
 * not refresh.
 */
using UnityEngine;

namespace Mappy;

// One map marker: a flat, round dot, optionally ringed with an outline.
// The dot itself is a sprite; an outline is drawn underneath it as a second,
// slightly larger dot of a different color.
// Two renderers, the outline just underneath the fill it rims.
internal sealed class Dot
{
    /// <summary>
    /// The sprite uses 64 pixels per unit, so the circle is one unit wide and a local scale equals
    /// its diameter on the map.
    /// </summary>
    private const int TextureSize = 64;
    private const float OutlineWidth = 0.028f;
    private const float OtherFloorAlpha = 0.3f;

    private static Sprite? circle;
    private readonly Transform root;
    private readonly SpriteRenderer fill;
    private readonly SpriteRenderer outline;
    public int LastSeen;

    public Dot(Map map, string name)
    {
        root = new GameObject(name).transform;
        root.SetParent(map.OverLayerParent, false);

        // map.CustomObject holds the MapCustomEntity whose sprite material the
        // game's own custom icons use.
        Material? material = null;
        // Without that entity or its renderer, material stays null and both renderers keep the
        // SpriteRenderer's default material.
        if (map.CustomObject && map.CustomObject.TryGetComponent(out MapCustomEntity entity) && entity.spriteRenderer)
            material = entity.spriteRenderer.sharedMaterial;
        int layer = map.OverLayerParent.gameObject.layer;

        // Dot and outline slightly apart: equal heights only order by sorting
        // order, which is not reliable between two default sprites.
        outline = CreateRenderer("Outline", layer, material, 0);
        fill = CreateRenderer("Fill", layer, material, 0.003f);
    }

    private SpriteRenderer CreateRenderer(string name, int layer, Material? material, float height)
    {
        GameObject go = new(name) { layer = layer };
        go.transform.SetParent(root, false);
        go.transform.localPosition = new Vector3(0, height, 0);
        go.transform.localRotation = Quaternion.Euler(90, 0, 0); // flat, face up
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = Circle();
        if (material) renderer.sharedMaterial = material;
        return renderer;
    }

    // diameter is the dot's size on the map; scale multiplies it, see MapZoom.IconScale.
    public void Set(Map map, Vector3 worldPosition, float diameter, float height, float scale, Color color, ColorSetting outlineColor)
    {
        // The world position is scaled into map space and offset by the over-layer; the height is
        // then replaced in local space, so the dot type decides how high it sits.
        root.position = worldPosition * map.Scale + map.OverLayerParent.position; // worldToMap
        root.localPosition = new Vector3(root.localPosition.x, height, root.localPosition.z);

        fill.transform.localScale = Vector3.one * (diameter * scale);
        // At thickness 1 the rim adds 0.028 per side: a 0.12 monster dot gets a 0.176 outline, and
        // both are then multiplied by scale.
        float outlineScale = OutlineWidth * Plugin.OutlineThickness.Value;
        outline.enabled = outlineScale > 0;
        outline.transform.localScale = Vector3.one * ((diameter + 2 * outlineScale) * scale);
        // A dot at y 3.5 gives (3.5 + 0.5 + 0.1) / 4 = 1.025, which floors to layer 1; with the
        // player on layer 0, fill and outline keep 30% of their alpha.
        float floorAlpha = LayerOf(worldPosition.y + 0.5f) == map.PlayerLayer ? 1f : OtherFloorAlpha;

        Color edge = outlineColor.OutlineFor(color);
        edge.a *= color.a * floorAlpha;
        color.a *= floorAlpha;
        fill.color = color;
        outline.color = edge;
    }

    public void Destroy()
    {
        if (root) Object.Destroy(root.gameObject);
    }

    // Floors are 4 units apart.
    private static int LayerOf(float y) => Mathf.FloorToInt((y + 0.1f) / 4f);

    private static Sprite Circle()
    {
        // Built once and shared by every dot; Unity's null check also rebuilds it if the sprite
        // was destroyed.
        if (circle) return circle;

        Texture2D texture = new(TextureSize, TextureSize, TextureFormat.RGBA32, true)
        {
            name = "Mappy Circle",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        Color32[] pixels = new Color32[TextureSize * TextureSize];
        // With 64 pixels, center is 31.5 and radius 31: a pixel 31 away from the center gets alpha
        // 127, pixels up to 30.5 away are opaque, and from 31.5 away they are transparent.
        float center = TextureSize / 2f - 0.5f;
        float radius = TextureSize / 2f - 1f;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                // One pixel of anti-aliasing around the rim.
                float distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                byte alpha = (byte)(255 * Mathf.Clamp01(radius - distance + 0.5f));
                pixels[y * TextureSize + x] = new Color32(255, 255, 255, alpha);
            }
        }
        texture.SetPixels32(pixels);
        texture.Apply(true);
        circle = Sprite.Create(texture, new Rect(0, 0, TextureSize, TextureSize),
                               new Vector2(0.5f, 0.5f), TextureSize);
        circle.hideFlags = HideFlags.HideAndDontSave;
        return circle;
    }
}
