/*
 * Changes how much of the level the map shows. The constructor records the camera's starting size
 * and position and the player icon's scale, and moves the camera's mesh and scanline siblings
 * under a new backdrop object. Apply then derives every change from those stored base values, so
 * repeated calls never compound. RenderNow pulls the next camera redraw forward.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mappy;

// Zooms the map by resizing its orthographic camera. The camera position and the
// backdrop behind the map are scaled by the same factor, and so are the player icon
// and the dots, see IconScale.
internal sealed class MapZoom
{
    private readonly Camera camera;
    private readonly CameraUpdate? cameraUpdate;
    private readonly float baseSize;
    private readonly Vector3 baseCameraPosition;
    private readonly Transform backdrop;
    private readonly Transform? playerIcon;
    private readonly Vector3 playerIconScale;

    // Multiplier for every map icon, including the player: pow(zoom factor, 0.7).
    public float IconScale { get; private set; } = 1;

    private MapZoom(Map map, Camera camera)
    {
        this.camera = camera;
        cameraUpdate = camera.GetComponent<CameraUpdate>();
        baseSize = camera.orthographicSize;
        baseCameraPosition = camera.transform.localPosition;
        playerIcon = map.PlayerGraphicTransform;
        playerIconScale = playerIcon ? playerIcon.localScale : Vector3.one;

        Transform world = camera.transform.parent;

        // Move the backdrop along with the camera: every sibling with a mesh or the
        // scanlines goes under one scaled parent. The list is applied after the loop,
        // which has to see the original hierarchy.
        List<Transform> shrink = new();
        // The camera and the player icon are left out, so neither is scaled with the backdrop.
        foreach (Transform child in world)
        {
            if (child == camera.transform || child == playerIcon) continue;
            if (child.GetComponent<MeshRenderer>() || child.GetComponent<DirtFinderMapScanlines>())
                shrink.Add(child);
        }
        backdrop = new GameObject("Mappy Backdrop") { layer = world.gameObject.layer }.transform;
        backdrop.SetParent(world, false); // local scale 1, later children inherit it too

        // Local values are kept on reparenting; since the backdrop sits at its parent's origin
        // with scale 1, nothing moves until Apply scales it.
        foreach (Transform child in shrink) child.SetParent(backdrop, false);
    }

    public static MapZoom? Create(Map map)
    {
        // The camera may be inactive while the map is closed.
        Camera? camera = map.ActiveParent ? map.ActiveParent.GetComponentInChildren<Camera>(true) : null;
        // The constructor uses the camera's parent as the map world, so a camera without a parent
        // yields no zoom.
        if (camera && camera.transform.parent) return new MapZoom(map, camera);

        Plugin.Log.LogWarning("Map camera not found, the zoom setting has no effect.");
        return null;
    }

    public void Apply(float size)
    {
        if (!camera) return;
        // With a base size of 2.25 and a setting of 4.5, factor is 2: the camera position and the
        // backdrop double in x and z, and IconScale is 2^0.7, about 1.62, so icons grow less than
        // the view.
        float factor = size / baseSize;

        camera.orthographicSize = size;

        // x and z only, the camera's height stays.
        camera.transform.localPosition = new Vector3(
            baseCameraPosition.x * factor, baseCameraPosition.y, baseCameraPosition.z * factor);
        backdrop.localScale = new Vector3(factor, 1, factor);
        IconScale = Mathf.Pow(factor, 0.7f);

        if (playerIcon) playerIcon.localScale = playerIconScale * IconScale;
    }

    // Makes the map camera render on its next update instead of waiting for its timer.
    public void RenderNow()
    {
        if (cameraUpdate) GameFields.CameraTimer(cameraUpdate) = -cameraUpdate.updateRate;
    }
}
