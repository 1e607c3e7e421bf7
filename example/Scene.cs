// The host's part: a level built the way the game builds it, on the stand-ins, and the commands of
// a scene file that act on it. Every number printed comes from Mappy and the stand-ins.
using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Mappy.Example;

/// <summary>
/// State that scene commands share: the objects they name, the local player and, once "map" has
/// run, the map. Commands that use Map (marker, open, close, print) throw until the map is built.
/// </summary>
public sealed class Scene
{
    private readonly string configFile;
    /// <summary>
    /// Maps each scene-file name of a monster, friend or valuable to its root object. Reusing a
    /// name replaces the entry. "leave" destroys the object but keeps the key, and Print's truth
    /// test then skips it.
    /// </summary>
    private readonly Dictionary<string, GameObject> things = new();
    /// <summary>
    /// The local player is kept here and not in things, so commands that look a name up cannot
    /// reach it.
    /// </summary>
    private readonly Transform player;
    public Map? Map;

    // Loads the plugins as BepInEx does and lets them start, then builds the level around them.
    public Scene(string pluginPath, string configPath)
    {
        // Set later edits this file in place.
        configFile = Path.Combine(configPath, Plugin.Guid + ".cfg");
        Chainloader.Start(pluginPath, configPath);
        // The plugins get their first frame before the generator, directors and player below are
        // created.
        Engine.RunFrames(1);

        new GameObject("Level Generator").AddComponent<LevelGenerator>().EnemyParent = new GameObject("Enemies");
        new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        // This comes after the GameDirector line because Spawn adds the avatar to
        // GameDirector.instance.PlayerList.
        player = Avatar("You", true).transform;
    }

    public void Run(string line)
    {
        // Null separators split on any whitespace and empty entries are dropped, so "player  1 0
        // 2" with doubled spaces gives the same four words.
        string[] words = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        // Numbers are parsed with the invariant culture, so "2.5" means two and a half on any
        // system. A missing word throws IndexOutOfRangeException.
        float F(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        // Three words in a row make one point. For "player 1 0 2 90", At(1) is (1, 0, 2) and F(4)
        // is the yaw of 90 degrees.
        Vector3 At(int index) => new(F(index), F(index + 1), F(index + 2));
        // Searches the named root and everything below it, inactive objects too, so a disabled
        // monster or a dead friend's head is still found. An unknown name throws
        // KeyNotFoundException.
        T Get<T>(int index) => things[words[index]].GetComponentInChildren<T>(true);

        switch (words[0])
        {
            case "map": BuildMap(words.Length < 2 || words[1] != "nocamera"); break;
            case "level": SemiFunc.Level = words[1]; break;
            case "player":
                player.position = At(1);
                player.rotation = Quaternion.Euler(0, words.Length > 4 ? F(4) : 0, 0);
                break;
            case "room":
                // The form is "room x y z sx sy sz state". The volume sits on the RoomVolume layer
                // with a collider of size (sx, sy, sz), and the eighth word is required.
                GameObject room = new("Room") { layer = LayerMask.NameToLayer("RoomVolume") };
                room.transform.position = At(1);
                room.AddComponent<Collider>().size = At(4);
                RoomVolume volume = room.AddComponent<RoomVolume>();
                // Only "unexplored" gives the room a Map Module child. Any other word leaves
                // MapModule null, which counts as explored.
                if (words[7] == "unexplored") volume.MapModule = Child(room.transform, "Map Module");
                break;
            // The form is "monster name x y z difficulty". The last word is cast straight to the
            // enum, so 0 to 2 name Difficulty1 to Difficulty3.
            case "monster": Monster(words[1], At(2), (EnemyParent.Difficulty)int.Parse(words[5], CultureInfo.InvariantCulture)); break;
            case "move":
                // A monster wanders off its spawn point with its rigidbody.
                EnemyRigidbody body = Get<EnemyRigidbody>(1);
                (body ? body.transform : things[words[1]].transform).position = At(2);
                break;
            // Needs a monster's name, since only monsters carry an EnemyHealth.
            case "kill": Get<EnemyHealth>(1).Death(); break;
            // Only the enable object is deactivated. The monster stays registered, so a later kill
            // still finds its health through the inactive search.
            case "disable": Get<EnemyParent>(1).EnableObject.SetActive(false); break;
            case "leave": UnityEngine.Object.Destroy(things[words[1]]); break;
            case "friend":
                // Friends are remote avatars, so unlike the local player each gets a death head
                // and is registered under its name.
                things[words[1]] = Avatar(words[1], false).gameObject;
                things[words[1]].transform.position = At(2);
                break;
            case "die":
                // Needs a friend's name. PlayerDeath hides the avatar's visuals, and "die name x y
                // z" also places the head.
                Get<PlayerAvatar>(1).PlayerDeath();
                // Without a position the head stays parked out of the level.
                if (words.Length > 4) Get<PlayerDeathHead>(1).transform.position = At(2);
                break;
            case "valuable":
                GameObject valuable = new(words[1]);
                valuable.transform.position = At(2);
                things[words[1]] = valuable;
                // The valuable joins the director's list. Its name is both its key here and its
                // GameObject name, which the marker line prints.
                ValuableDirector.instance.valuableList.Add(valuable.AddComponent<ValuableObject>());
                break;
            case "discover": Get<ValuableObject>(1).Discover(); break;
            case "marker": Map!.AddValuable(Get<ValuableObject>(1)); break; // the game's own, once more
            case "open": Map!.ActiveSet(true); break;
            case "close": Map!.ActiveSet(false); break;
            // Seconds become whole frames at the current frame time, rounded. With a deltaTime of
            // 0.02, "wait 1" runs 50 frames, and "wait 0.01" gives 0.5, which rounds to none.
            case "wait": Engine.RunFrames((int)Math.Round(F(1) / Time.deltaTime)); break;
            // The assignment is everything after the section word, searched for from the first
            // space on. In "set Map Zoom = 4" the search starts at index 3, finds "Map" at 4 and
            // passes " Zoom = 4". A section name with spaces cannot be given.
            case "set": Set(words[1], line.Substring(line.IndexOf(words[1], line.IndexOf(' ')) + words[1].Length)); break;
            case "print": Print(); break;
            // Program does not catch this, so an unknown command ends the scene there.
            default: throw new ArgumentException("unknown command: " + line);
        }
    }

    /// <summary>
    /// Parenting with worldPositionStays false keeps the child's local position at zero, so a new
    /// child starts at its parent's origin.
    /// </summary>
    private static GameObject Child(Transform parent, string name)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    // The map as the game has it: a closed map world with the camera, backdrop, scanlines, player
    // icon, floor layers and over-layer, and the object that holds the custom icons' material.
    private void BuildMap(bool withCamera)
    {
        GameObject root = new("Map");
        // Everything built below starts at y -100 in world space.
        root.transform.position = new Vector3(0, -100, 0);
        Map map = root.AddComponent<Map>();
        map.ActiveParent = Child(root.transform, "Active");
        Transform world = Child(map.ActiveParent.transform, "World").transform;
        GameObject camera = Child(world, "Camera");
        camera.transform.localPosition = new Vector3(0.4f, 10, -0.2f);
        // Without a camera the object still gets CameraUpdate, and Print leaves out the camera
        // line.
        if (withCamera) camera.AddComponent<Camera>().orthographicSize = Plugin.VanillaZoom;
        camera.AddComponent<CameraUpdate>();
        Child(world, "Backdrop").AddComponent<MeshRenderer>();
        Child(world, "Scanlines").AddComponent<DirtFinderMapScanlines>();
        GameObject icon = Child(world, "Player Icon");
        icon.AddComponent<DirtFinderMapPlayer>();
        map.PlayerGraphicTransform = Child(icon.transform, "Graphic").transform;
        map.PlayerGraphicTransform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
        // Floors 0 to 2 are listed in Map.Layers in floor order, which GetLayerParent indexes by
        // height. A y of 9 gives floor 2, and anything higher is clamped to 2.
        for (int floor = 0; floor < 3; floor++)
        {
            MapLayer layer = Child(world, "Layer " + floor).AddComponent<MapLayer>();
            layer.layer = floor;
            map.Layers.Add(layer);
        }
        // Floor i is lowered by 0.5 × i, so GetLayerPosition(2) is (0, -1, 0). The array holds one
        // entry more than there are layers.
        map.LayerPositions = new[] { new Vector3(0, 0, 0), new Vector3(0, -0.5f, 0), new Vector3(0, -1, 0), new Vector3(0, -1.5f, 0) };
        // The over-layer sits at the root's origin, so with Scale 0.1 a valuable at (10, 0, 5)
        // gets its marker at (1, -100, 0.5).
        map.OverLayerParent = Child(world, "Over Layer").transform;
        map.CustomObject = Child(root.transform, "Custom Object");
        map.CustomObject.AddComponent<MapCustomEntity>().spriteRenderer = map.CustomObject.AddComponent<SpriteRenderer>();
        map.CustomObject.GetComponent<SpriteRenderer>().sharedMaterial = new Material("Map Custom");
        // The map follows the local player's transform.
        map.playerTransformSource = player;
        Map = map;
        Engine.RunFrames(1); // Map.Start
    }

    private PlayerAvatar Avatar(string name, bool local)
    {
        GameObject avatar = new(name);
        Child(avatar.transform, "Visuals").AddComponent<PlayerAvatarVisuals>();
        PlayerDeathHead? head = null;
        if (!local)
        {
            // The head waits out of the level until its player dies.
            GameObject headObject = Child(avatar.transform, "Head");
            headObject.transform.position = new Vector3(0, 1000, 0);
            head = headObject.AddComponent<PlayerDeathHead>();
            // MapCustom builds its own entity child with a sprite renderer, which Print reads to
            // tell whether the head icon is shown.
            head.mapCustom = headObject.AddComponent<MapCustom>();
        }
        PlayerAvatar playerAvatar = avatar.AddComponent<PlayerAvatar>();
        // The local player has no head, so Spawn receives null for it.
        playerAvatar.Spawn(local, head!);
        return playerAvatar;
    }

    // An enemy parent with its enable object, the enemy, its rigidbody and centre.
    private void Monster(string name, Vector3 position, EnemyParent.Difficulty difficulty)
    {
        // Monsters hang under the generator's "Enemies" object, so the level must be built first.
        // The root's world position is set after parenting.
        GameObject root = Child(LevelGenerator.Instance.EnemyParent.transform, name);
        root.transform.position = position;
        // The chain is name, Enable, Enemy, Rigidbody, then Center.
        GameObject enable = Child(root.transform, "Enable");
        GameObject enemy = Child(enable.transform, "Enemy");
        enemy.AddComponent<EnemyHealth>();
        GameObject body = Child(enemy.transform, "Rigidbody");
        body.AddComponent<EnemyRigidbody>();
        // Enemy is added after its health and rigidbody because its Awake looks both up.
        enemy.AddComponent<Enemy>().CenterTransform = Child(body.transform, "Center").transform;
        // EnemyParent comes last for the same reason: its Awake finds the Enemy below it, inactive
        // or not.
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.difficulty = difficulty;
        parent.EnableObject = enable;
        // Registered by its root, so move, kill and disable search down from the EnemyParent.
        things[name] = root;
    }

    // Edits the .cfg on disk as a user would: "set Map Zoom = 4".
    private void Set(string section, string assignment)
    {
        // The key is everything before the first '=' and the value everything after, both trimmed.
        // An assignment without '=' makes Substring throw ArgumentOutOfRangeException.
        string key = assignment.Substring(0, assignment.IndexOf('=')).Trim();
        string value = assignment.Substring(assignment.IndexOf('=') + 1).Trim();
        string current = "";
        List<string> lines = File.ReadAllLines(configFile).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            // The key must be followed by '=' after spaces, so key Zoom matches "Zoom = 2" but not
            // "Zoomed = 1". A matched line is rewritten as "key = value", and a key that is absent
            // is not added.
            string text = lines[i].Trim();
            // A header line switches the section that the following keys belong to.
            if (text.StartsWith('[')) current = text.Trim('[', ']');
            else if (current == section && text.StartsWith(key) && text.Substring(key.Length).TrimStart().StartsWith('='))
                lines[i] = $"{key} = {value}";
        }
        // The new value reaches the bound entry only when a frame runs ConfigWatcher, which
        // rereads files whose write time changed, so a wait is needed after a set.
        File.WriteAllLines(configFile, lines);
    }

    private void Print()
    {
        Map map = Map!;
        // The over-layer's parent is the map's World object, which holds the camera, backdrop and
        // player icon.
        Transform world = map.OverLayerParent.parent!;
        Camera? camera = world.GetComponentInChildren<Camera>(true);
        if (camera) Console.WriteLine($"  camera size {F(camera.orthographicSize)} at {camera.transform.localPosition}, redraws {world.GetComponentInChildren<CameraUpdate>(true).Redraws}");
        foreach (Transform child in world)
            if (child.name == "Mappy Backdrop") Console.WriteLine($"  backdrop scale {child.localScale}");
        // The icon is whichever DirtFinderMapPlayer last woke, here the one BuildMap made.
        Transform icon = DirtFinderMapPlayer.Instance.transform;
        Console.WriteLine($"  player icon at {icon.position} local {icon.localPosition} rotation {icon.rotation}, graphic scale {map.PlayerGraphicTransform.localScale}");
        Console.WriteLine("  layers " + string.Join(", ", map.Layers.Select(layer => $"{layer.layer}: {F(layer.transform.localPosition.y)}")) + $", player layer {map.PlayerLayer}");
        foreach (Transform child in map.OverLayerParent)
        {
            if (child.TryGetComponent(out MapValuable marker))
                Console.WriteLine($"  marker {(marker.target ? marker.target.name : "-")} at {child.position}, sprite height {F(marker.spriteRenderer.transform.localPosition.y)}");
            else if (child.name.StartsWith("Mappy"))
            {
                List<SpriteRenderer> renderers = new();
                child.GetComponentsInChildren(true, renderers);
                // The first renderer found below the dot is taken as its outline and the second as
                // its fill.
                SpriteRenderer outline = renderers[0], fill = renderers[1];
                Console.WriteLine($"  dot {child.name} at {child.position}, size {F(fill.transform.localScale.x)} fill {fill.color}, outline {F(outline.transform.localScale.x)} {outline.color} {(outline.enabled ? "on" : "off")}");
            }
        }
        // Heads come from registered objects that are still alive. Only friends have one, and the
        // name printed is the head's parent, its avatar.
        foreach (PlayerDeathHead head in things.Values.Where(thing => thing).Select(thing => thing.GetComponentInChildren<PlayerDeathHead>(true)).Where(head => head))
            Console.WriteLine($"  {head.transform.parent!.name}'s head icon {(head.mapCustom.GetComponentInChildren<MapCustomEntity>(true).spriteRenderer.enabled ? "shown" : "hidden")}");
    }

    /// <summary>
    /// Three decimals in the invariant culture, so 1.5 prints as "1.500".
    /// </summary>
    private static string F(float value) => value.ToString("F3", CultureInfo.InvariantCulture);
}
