/*
 * Resolves the game's non-public fields by name into Harmony field references that the overlay
 * reads and writes. It also patches the map so every map gets a MapOverlay, which is notified when
 * the map opens. The references are static readonly, so all of them are looked up together when
 * the class is first used, which Plugin forces at load time.
 */
using HarmonyLib;

namespace Mappy;

// The game's fields Mappy reads, looked up once at startup.
internal static class GameFields
{
    public static readonly AccessTools.FieldRef<EnemyParent, Enemy?> Enemy = AccessTools.FieldRefAccess<EnemyParent, Enemy?>("Enemy");
    public static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody?> Rigidbody = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody?>("Rigidbody");
    public static readonly AccessTools.FieldRef<Enemy, EnemyHealth?> Health = AccessTools.FieldRefAccess<Enemy, EnemyHealth?>("Health");
    public static readonly AccessTools.FieldRef<EnemyHealth, bool> EnemyDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    public static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocal = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    public static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    public static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    public static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead?> DeathHead = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead?>("playerDeathHead");
    public static readonly AccessTools.FieldRef<ValuableObject, bool> Discovered = AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");
    public static readonly AccessTools.FieldRef<MapCustom, MapCustomEntity?> MapEntity = AccessTools.FieldRefAccess<MapCustom, MapCustomEntity?>("mapCustomEntity");
    /// <summary>
    /// Returns a reference, so RenderNow can assign the timer through it.
    /// </summary>
    public static readonly AccessTools.FieldRef<CameraUpdate, float> CameraTimer = AccessTools.FieldRefAccess<CameraUpdate, float>("updateTimer");
}

// Adds the overlay to every map once it starts.
[HarmonyPatch(typeof(Map), "Start")]
internal static class MapStartPatch
{
    private static void Postfix(Map __instance)
    {
        // The guard keeps a second overlay off a map that already has one.
        if (!__instance.GetComponent<MapOverlay>()) __instance.gameObject.AddComponent<MapOverlay>();
    }
}

// ActiveSet is how the map gets opened and closed; the overlay catches up on opening.
[HarmonyPatch(typeof(Map), "ActiveSet")]
internal static class MapActiveSetPatch
{
    private static void Postfix(Map __instance, bool active)
    {
        // As a postfix this runs after the game's own ActiveSet; closing the map is ignored here,
        // because Update already returns early while the map is not active.
        if (active && __instance.TryGetComponent(out MapOverlay overlay)) overlay.Opened();
    }
}
