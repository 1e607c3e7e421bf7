// Stand-in for the game's map (Assembly-CSharp): the map object with its layers, over-layer and
// camera world, which the host builds, and the markers it adds for valuables.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Map : MonoBehaviour
{
    public bool Active;
    public Transform playerTransformSource;
    public float Scale = 0.1f;
    public Transform OverLayerParent;
    public int PlayerLayer;
    public List<MapLayer> Layers = new();
    public GameObject CustomObject;
    public GameObject ActiveParent;
    public Transform PlayerGraphicTransform;
    public Vector3[] LayerPositions = new Vector3[0];

    // The map starts closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => ActiveSet(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActiveSet(bool active)
    {
        Active = active;
        ActiveParent.SetActive(active);
    }

    // Floors are 4 units apart; Layers is ordered by floor.
    public MapLayer GetLayerParent(float y) => Layers[Mathf.Clamp(Mathf.FloorToInt(y / 4f), 0, Layers.Count - 1)];

    public Vector3 GetLayerPosition(int index) => LayerPositions[index];

    public void AddValuable(ValuableObject valuable)
    {
        GameObject marker = new("Map Valuable " + valuable.name);
        marker.transform.SetParent(OverLayerParent, false);
        MapValuable mapValuable = marker.AddComponent<MapValuable>();
        mapValuable.target = valuable;
        GameObject circle = new("Circle");
        circle.transform.SetParent(marker.transform, false);
        mapValuable.spriteRenderer = circle.AddComponent<SpriteRenderer>();
        CustomPositionSet(marker.transform, valuable.transform);
    }

    public void CustomPositionSet(Transform marker, Transform target) =>
        marker.position = target.position * Scale + OverLayerParent.position;
}

public class MapLayer : MonoBehaviour
{
    public int layer;
}

// A custom map icon, such as a dead player's head; its entity holds the icon's sprite.
public class MapCustom : MonoBehaviour
{
    private MapCustomEntity mapCustomEntity;

    private void Awake()
    {
        GameObject icon = new("Map Custom Entity");
        icon.transform.SetParent(transform, false);
        mapCustomEntity = icon.AddComponent<MapCustomEntity>();
        mapCustomEntity.spriteRenderer = icon.AddComponent<SpriteRenderer>();
    }
}

public class MapCustomEntity : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}

public class MapValuable : MonoBehaviour
{
    public ValuableObject target;
    public SpriteRenderer spriteRenderer;
}

// The map part of a room that is still black; a room without one is explored.
public class RoomVolume : MonoBehaviour
{
    public GameObject MapModule;
}

public class DirtFinderMapPlayer : MonoBehaviour
{
    public static DirtFinderMapPlayer Instance;

    private void Awake() => Instance = this;
}

public class DirtFinderMapScanlines : MonoBehaviour { }

// Redraws the map camera whenever its timer runs out.
public class CameraUpdate : MonoBehaviour
{
    public float updateRate = 0.5f;
    private float updateTimer;
    public int Redraws;

    private void Update()
    {
        updateTimer -= Time.deltaTime;
        if (updateTimer > 0) return;
        Redraws++;
        updateTimer = updateRate;
    }
}
