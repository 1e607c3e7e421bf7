// Stand-in for Unity's rendering and physics types: they hold what Mappy sets on them, and the box
// overlap query tests axis-aligned boxes against live colliders. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Repeat, Clamp }

public sealed class Texture2D : Object
{
    private readonly Color32[] pixels;
    public TextureWrapMode wrapMode { get; set; }

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => pixels = new Color32[width * height];

    public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);

    // Uploads to the GPU in Unity; there is none here.
    public void Apply(bool updateMipmaps) { }
}

public sealed class Sprite : Object
{
    /// <summary>
    /// Only the texture's name is kept; rect, pivot and pixels per unit are ignored and, unlike in
    /// Unity, the sprite holds no texture.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { name = texture.name };
}

public sealed class Material : Object
{
    public Material(string name) => this.name = name;
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
}

public sealed class SpriteRenderer : Renderer
{
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
}

public sealed class MeshRenderer : Renderer { }

public sealed class Camera : Behaviour
{
    public float orthographicSize { get; set; } = 5;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

// A box collider: centre and size in the object's local space.
public sealed class Collider : Component
{
    internal static readonly List<Collider> all = new();
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    public Collider() => all.Add(this);
}

public static class Physics
{
    // Axis-aligned: the orientation is not applied, and the collider's scale is left out.
    public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        int count = 0;
        foreach (Collider collider in Collider.all)
        {
            if (count == results.Length) break;
            // queryTriggerInteraction is ignored, where Unity uses it to include or skip triggers,
            // and the collider's own rotation is not applied either.
            if (!collider || !collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
            Vector3 middle = collider.transform.position + collider.center;
            if (Overlaps(center.x, halfExtents.x, middle.x, collider.size.x / 2) &&
                Overlaps(center.y, halfExtents.y, middle.y, collider.size.y / 2) &&
                Overlaps(center.z, halfExtents.z, middle.z, collider.size.z / 2))
                results[count++] = collider;
        }
        return count;
    }

    private static bool Overlaps(float a, float halfA, float b, float halfB) => System.Math.Abs(a - b) <= halfA + halfB;
}

public static class LayerMask
{
    private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "RoomVolume" };

    public static int NameToLayer(string layerName) => System.Array.IndexOf(Layers, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string layerName in layerNames)
            if (NameToLayer(layerName) is int layer and >= 0) mask |= 1 << layer;
        return mask;
    }
}
