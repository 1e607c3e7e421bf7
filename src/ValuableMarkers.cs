/*
 * Keeps one game marker per discovered valuable on the map. Sync, run by the overlay on a timer,
 * collects the markers under the map's over-layer, destroys duplicates for the same valuable, asks
 * the map to add markers for discovered valuables that lack one, and lifts each marker's sprite.
 * UpdatePositions reuses the list that Sync last filled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mappy;

// Keeps the game's round valuable markers on the map: one marker per discovered
// valuable, lifted above the dots, and following its valuable.
internal sealed class ValuableMarkers
{
    // Lifts the round marker above the dots under and around it.
    private const float MarkerHeight = 0.135f;

    private readonly Map map;
    private readonly List<MapValuable> markers = new();
    /// <summary>
    /// Rebuilt on every Sync from the markers found, so it never holds valuables from earlier
    /// passes.
    /// </summary>
    private readonly HashSet<ValuableObject> marked = new();

    public ValuableMarkers(Map map) => this.map = map;

    // New valuables are discovered at run time, their markers show only once discovered.
    public void Sync()
    {
        // Without a valuable director the marker list keeps its previous contents.
        if (!ValuableDirector.instance) return;

        marked.Clear();
        map.OverLayerParent.GetComponentsInChildren(true, markers); // inactive markers too

        // One marker per valuable: duplicates are removed.
        foreach (MapValuable marker in markers)
            if (marker.target)
            {
                if (marked.Add(marker.target)) Raise(marker);
                else Object.Destroy(marker.gameObject);
            }

        // Discovered valuables without a marker get one.
        bool added = false;
        foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
            if (valuable && GameFields.Discovered(valuable) && !marked.Contains(valuable))
            {
                map.AddValuable(valuable);
                added = true;
            }
        if (!added) return;

        // AddValuable creates the markers right away, so collect them again.
        map.OverLayerParent.GetComponentsInChildren(true, markers);
        // Raising again is harmless for markers already lifted, since Raise writes only when the
        // height differs.
        foreach (MapValuable marker in markers) Raise(marker);
    }

    // Moves every marker to where its valuable is now.
    public void UpdatePositions()
    {
        // Only as current as the last Sync; markers destroyed since then are skipped by the null
        // check.
        foreach (MapValuable marker in markers)
            if (marker && marker.target)
                map.CustomPositionSet(marker.transform, marker.target.transform);
    }

    // Lifts the marker's sprite to MarkerHeight, unless the sprite sits on the marker itself.
    private static void Raise(MapValuable marker)
    {
        if (!marker.spriteRenderer || marker.spriteRenderer.transform == marker.transform) return;
        Transform circle = marker.spriteRenderer.transform;
        Vector3 position = circle.localPosition;
        if (position.y != MarkerHeight) circle.localPosition = new Vector3(position.x, MarkerHeight, position.z);
    }
}
