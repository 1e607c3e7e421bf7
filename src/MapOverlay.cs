/*
 * Runs on each map object and draws other players and live monsters as dots, keeping one Dot per
 * tracked game object in a dictionary. Awake sets up the zoom and the valuable markers. While the
 * map is active, Update calls Refresh, which bumps refreshId, shows or updates a dot for every
 * visible target through Show, and then destroys every dot that was not stamped with the new id.
 * Opened runs when the map opens: it reapplies the zoom, forces immediate searches and runs Settle
 * each frame for a short window. SettingsChanged reaches the live overlay through the static
 * instance.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Mappy;

// Draws monsters and friends as dots on the game's map. Valuables keep the
// game's own markers, see ValuableMarkers.
internal sealed class MapOverlay : MonoBehaviour
{
    /// <summary>
    /// Assigned in every Awake, so with several maps the last one to wake receives SettingsChanged.
    /// </summary>
    private static MapOverlay? instance;

    // Monster sizes and heights by enemy difficulty 0, 1, 2.
    private static readonly float[] MonsterSize = { 0.12f, 0.18f, 0.26f };
    private static readonly float[] MonsterHeight = { 0.160f, 0.155f, 0.15f };
    private const float FriendSize = 0.17f;
    private const float FriendHeight = 0.145f;
    private const float DeadFriendHeight = 0.14f;  // just under living friends
    private const float EnemySearchInterval = 1f;  // seconds between searches for new monsters
    private const float ValuableSyncInterval = 0.25f; // seconds between checks for newly scanned valuables
    private const float SettleTime = 0.3f;             // seconds the map is kept in step after opening

    // No dots and the vanilla zoom in the shop, the arena and the lobby.
    private static bool MapOffline => SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || SemiFunc.RunIsLobby();

    /// <summary>
    /// Keyed by the tracked game object, an EnemyParent or a PlayerAvatar; each key keeps one dot
    /// until a refresh passes it by.
    /// </summary>
    private readonly Dictionary<Object, Dot> dots = new();
    private readonly List<Object> stale = new();
    private readonly List<EnemyParent> enemies = new();
    private Map? map;
    private MapZoom? zoom;
    private ValuableMarkers? valuables;
    private int refreshId;
    private float nextEnemySearch;
    private float nextValuableSync;
    private float settleUntil;

    private void Awake()
    {
        instance = this;
        map = GetComponent<Map>();
        zoom = MapZoom.Create(map);
        valuables = new ValuableMarkers(map);
        ApplyZoom();
    }

    // The .cfg is watched for changes, so settings must apply without a restart.
    internal static void SettingsChanged()
    {
        if (!instance) return;
        instance.ApplyZoom();
        instance.zoom?.RenderNow(); // otherwise the map waits for its own redraw timer
    }

    private void ApplyZoom() => zoom?.Apply(MapOffline ? Plugin.VanillaZoom : Plugin.Zoom.Value);

    // Called whenever the map is opened.
    internal void Opened()
    {
        ApplyZoom();
        settleUntil = Time.time + SettleTime;
        // Zero makes the next Refresh search for enemies and sync valuables at once instead of
        // waiting out the intervals.
        nextEnemySearch = 0;
        nextValuableSync = 0;
        Refresh();
        Settle();
    }

    private void Update()
    {
        if (!map!.Active) return;
        Refresh();
        if (Time.time < settleUntil) Settle();
    }

    // Puts the player icon, the valuable markers and the floor layers where the
    // player is, so the map is right from the moment it opens.
    private void Settle()
    {
        DirtFinderMapPlayer? player = DirtFinderMapPlayer.Instance;
        Transform? source = map!.playerTransformSource;
        if (!MapOffline && player && source)
        {
            // Uses the same map-space transform as the dots, with the player icon pinned to local
            // height 0.
            player.transform.position = source.position * map.Scale + map.OverLayerParent.position;
            player.transform.localPosition = new Vector3(player.transform.localPosition.x, 0, player.transform.localPosition.z);
            player.transform.rotation = source.rotation;

            valuables!.UpdatePositions();

            // Layers are shifted by their distance from the player's floor: the player's own goes
            // to 0, the one below and the one above go to the heights of layer positions 2 and 3,
            // and all others go to -5.
            map.PlayerLayer = map.GetLayerParent(source.position.y + 0.01f).layer;
            foreach (MapLayer layer in map.Layers)
            {
                int relative = layer.layer - map.PlayerLayer;
                float height = relative == 0 ? 0 : relative == -1 ? map.GetLayerPosition(2).y
                             : relative == 1 ? map.GetLayerPosition(3).y : -5;
                Vector3 position = layer.transform.localPosition;
                layer.transform.localPosition = new Vector3(position.x, height, position.z);
            }
        }

        zoom?.RenderNow();
    }

    private void Refresh()
    {
        refreshId++;

        // While offline nothing is shown, so the cleanup below removes every dot left over from
        // before.
        if (!MapOffline)
        {
            RefreshMonsters();
            RefreshFriends();

            if (Time.time >= nextValuableSync)
            {
                nextValuableSync = Time.time + ValuableSyncInterval;
                valuables!.Sync();
            }
        }

        // Stale keys are gathered first because the dictionary cannot be changed while it is being
        // enumerated; a destroyed owner is never shown again, so its dot is removed here too.
        stale.Clear();
        foreach (KeyValuePair<Object, Dot> entry in dots)
            if (entry.Value.LastSeen != refreshId) stale.Add(entry.Key);
        foreach (Object key in stale)
        {
            dots[key].Destroy();
            dots.Remove(key);
        }
    }

    private void RefreshMonsters()
    {
        // The enemy list is searched only once per interval, not per frame.
        if (Time.time >= nextEnemySearch)
        {
            nextEnemySearch = Time.time + EnemySearchInterval;
            enemies.Clear();
            LevelGenerator? generator = LevelGenerator.Instance;
            if (generator && generator.EnemyParent)
                generator.EnemyParent.GetComponentsInChildren(true, enemies); // inactive children too
        }

        // Between searches the cached list may hold destroyed parents, which the first check
        // skips.
        foreach (EnemyParent enemyParent in enemies)
        {
            if (!enemyParent || !enemyParent.EnableObject || !enemyParent.EnableObject.activeInHierarchy) continue;
            Enemy? enemy = GameFields.Enemy(enemyParent);
            if (!enemy) continue;
            EnemyHealth? health = GameFields.Health(enemy);
            if (health && GameFields.EnemyDead(health)) continue;
            Vector3 position = MonsterPosition(enemy);
            if (Plugin.HideUnexplored.Value && IsUnexplored(position)) continue;

            // Difficulty 2 picks index 2, size 0.26 at height 0.15, and values beyond the table
            // clamp to its ends; a dot size setting of 80 gives a factor of 0.8.
            int tier = Mathf.Clamp((int)enemyParent.difficulty, 0, MonsterSize.Length - 1);
            Show(enemyParent, "Mappy Monster", position,
                 MonsterSize[tier], MonsterHeight[tier], Plugin.MonsterColor, Plugin.MonsterOutline,
                 Plugin.MonsterDotSize.Value / 100f);
        }
    }

    // Where the monster currently is. The spawn point can be far off once it wanders.
    private static Vector3 MonsterPosition(Enemy enemy)
    {
        // Order of preference: the center if it lies under the rigidbody, else the rigidbody;
        // without a rigidbody, the center, else the enemy itself.
        Transform? center = enemy.CenterTransform;
        EnemyRigidbody? body = GameFields.Rigidbody(enemy);
        if (body)
        {
            if (!center || !center.IsChildOf(body.transform)) return body.transform.position; // rigidbody transform
            return center.position;
        }
        return center ? center.position : enemy.transform.position;
    }

    // A room whose volume still has a map module counts as unexplored.
    private static readonly Collider[] roomHits = new Collider[32];

    private static bool IsUnexplored(Vector3 position)
    {
        // Checks a column one unit wide and 40 tall around the position, so the room is found from
        // any height inside it; Collide makes trigger colliders count as hits.
        int count = Physics.OverlapBoxNonAlloc(position, new Vector3(0.5f, 20, 0.5f), roomHits,
            Quaternion.identity, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
        for (int i = 0; i < count; i++)
        {
            RoomVolume? room = roomHits[i].GetComponentInParent<RoomVolume>();
            if (room && room.MapModule) return true;
        }
        return false;
    }

    private void RefreshFriends()
    {
        GameDirector? director = GameDirector.instance;
        if (!director || director.PlayerList == null) return;

        foreach (PlayerAvatar player in director.PlayerList)
        {
            if (!player || GameFields.IsLocal(player)) continue; // your own icon is vanilla's

            // Dead friends are shown where their head is, living ones where their visuals are.
            PlayerDeathHead? head = GameFields.DeathHead(player); // can be destroyed at level end
            // Called for each other player, dead or alive, before the dot is chosen.
            HideVanillaHeadIcon(head);
            // Either flag counts as dead; such a friend gets the dead colours and sits 0.005 lower
            // than living friends.
            if (GameFields.DeadSet(player) || GameFields.IsDisabled(player))
                Show(player, "Mappy Friend", DeadPosition(player, head),
                     FriendSize, DeadFriendHeight, Plugin.DeadFriendColor, Plugin.DeadFriendOutline);
            else
                Show(player, "Mappy Friend", AlivePosition(player), FriendSize, FriendHeight,
                     Plugin.FriendColor, Plugin.FriendOutline);
        }
    }

    // Falls back to the avatar while the visuals are missing or inactive.
    private static Vector3 AlivePosition(PlayerAvatar player)
    {
        PlayerAvatarVisuals? visuals = player.playerAvatarVisuals;
        if (!visuals || !visuals.gameObject.activeInHierarchy) return player.transform.position;
        return visuals.transform.position;
    }

    // A head at y = 1000 or above is parked out of the level, so that and a missing
    // head both fall back to the avatar.
    private static Vector3 DeadPosition(PlayerAvatar player, PlayerDeathHead? head)
    {
        // The negated comparison also sends a NaN height back to the avatar.
        if (!head || !(head.transform.position.y < 1000)) return player.transform.position;
        return head.transform.position;
    }

    // Our dot replaces the vanilla icon of a dead friend's head.
    private static void HideVanillaHeadIcon(PlayerDeathHead? head)
    {
        if (!head || !head.mapCustom) return;
        MapCustomEntity? entity = GameFields.MapEntity(head.mapCustom);
        if (entity && entity.spriteRenderer && entity.spriteRenderer.enabled)
            entity.spriteRenderer.enabled = false;
    }

    // sizeFactor is the dot size setting, on top of the zoom's icon scale.
    private void Show(Object owner, string dotName, Vector3 position, float size, float height,
                      ColorSetting color, ColorSetting outline, float sizeFactor = 1)
    {
        // A dot is created the first time an owner is shown and reused afterwards; stamping
        // LastSeen keeps it out of the cleanup in Refresh.
        if (!dots.TryGetValue(owner, out Dot dot))
            dots[owner] = dot = new Dot(map!, dotName);
        dot.LastSeen = refreshId;
        // The scale is the zoom's icon scale, or 1 when there is no zoom, times sizeFactor; with
        // IconScale 1.62 and a monster factor of 0.8, a dot is drawn at about 1.3 times its size.
        dot.Set(map!, position, size, height, (zoom?.IconScale ?? 1) * sizeFactor, color.Value, outline);
    }
}
