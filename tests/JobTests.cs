// One test per job of ../shared/JOBS.md, run through the example host as a user runs a scene.
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

namespace Mappy.Tests;

/// <summary>
/// Each test starts a fresh Game, whose constructor already ran map, level run and player 10 0 5;
/// expected map x and z are world x and z divided by ten, so monster A at 12 0 8 shows at 1.200 and
/// 0.800.
/// </summary>
public class JobTests
{
    private const string Monster = "dot Mappy Monster at ";
    private const string Friend = "dot Mappy Friend at ";

    [Fact]
    public void J1_LoadLogsWritesTheConfigAndAddsOneOverlay()
    {
        using Game game = new();
        Assert.Contains("[Info   :     Mappy] Mappy 1.3.0 loaded.", game.Log);
        string config = File.ReadAllText(Path.Combine(game.ConfigFolder, "REPO.Mappy.cfg"));
        foreach (string part in new[] { "[Map]", "[Colors]", "[Outlines]", "## How much of the level the map shows.",
                                        "# Default value: 2.25", "# Acceptable value range: From 25 to 200", "Zoom = 2.25",
                                        "Hide monsters in unexplored rooms = true", "Monster dot size = 80", "Monsters = #FF0000", "Friends alive = #FFFFFF", "Friends dead = #000000",
                                        "Thickness = 1", "Monsters = auto", "Friends alive = auto", "Friends dead = auto" })
            Assert.Contains(part, config);
        System.Collections.Generic.List<MapOverlay> overlays = new();
        game.Scene.Map!.GetComponentsInChildren(true, overlays);
        Assert.Single(overlays);
    }

    [Fact]
    public void J2_AnotherMapModIsWarnedAboutOnce()
    {
        using Game game = new();
        Assert.Equal(1, Game.Count(game.Log, "[Warning:     Mappy] 'BetterMap' is installed too. Please disable it"));
        Assert.DoesNotContain("Nubez.TheEverythingMap", game.Log);
    }

    [Fact]
    public void J3_LiveMonstersInExploredRoomsGetDotsByDifficulty()
    {
        using Game game = new();
        // Only A and B should get dots: Dead is killed, Off disabled, and Hidden stands at 40 0 5
        // inside the unexplored room; the last number of each monster line is its difficulty.
        string printed = game.Run("room 40 2 5 20 4 20 unexplored", "monster A 12 0 8 0", "monster B 14 0 2 2",
            "monster Dead 13 0 5 1", "kill Dead", "monster Off 13 0 6 1", "disable Off", "monster Hidden 40 0 5 1",
            "open", "wait 0.1", "print");
        // Difficulty 0 gives a 0.096 dot and difficulty 2 a 0.208 one, and y drops by 0.005 per
        // difficulty, from -99.840 to -99.850.
        Assert.Equal(new[] { Monster + "(1.200, -99.840, 0.800), size 0.096 fill RGBA(1.000, 0.000, 0.000, 1.000), outline 0.141 RGBA(0.000, 0.000, 0.000, 1.000) on",
                             Monster + "(1.400, -99.850, 0.200), size 0.208 fill RGBA(1.000, 0.000, 0.000, 1.000), outline 0.253 RGBA(0.000, 0.000, 0.000, 1.000) on" },
                     game.Lines(printed, Monster));

        // After A leaves and New of difficulty 1 appears, B stays first and New follows at y
        // -99.845, between the other two.
        printed = game.Run("leave A", "monster New 13 0 5 1", "wait 1", "print");
        Assert.Equal(new[] { "(1.400, -99.850, 0.200)", "(1.300, -99.845, 0.500)" },
                     game.Lines(printed, Monster).Select(line => line.Substring(Monster.Length, 23)));
    }

    [Fact]
    public void J4_FriendsAliveAndDeadGetDotsAndTheHeadIconIsHidden()
    {
        using Game game = new();
        // Ben starts at 6 0 9 and dies at 7 0 12; his dead dot is expected at the death spot, x
        // 0.700 and z 1.200.
        string printed = game.Run("friend Anna 8 0 4", "friend Ben 6 0 9", "die Ben 7 0 12", "open", "wait 0.1", "print");
        // A white fill gets a black outline and a black fill a 0.85 grey one, the auto outline
        // that RuleTests checks.
        Assert.Equal(new[] { Friend + "(0.800, -99.855, 0.400), size 0.170 fill RGBA(1.000, 1.000, 1.000, 1.000), outline 0.226 RGBA(0.000, 0.000, 0.000, 1.000) on",
                             Friend + "(0.700, -99.860, 1.200), size 0.170 fill RGBA(0.000, 0.000, 0.000, 1.000), outline 0.226 RGBA(0.850, 0.850, 0.850, 1.000) on" },
                     game.Lines(printed, Friend));
        Assert.Contains("Ben's head icon hidden", printed);
    }

    [Fact]
    public void J5_OutlineThicknessColourAndOtherFloors()
    {
        using Game game = new();
        // Up stands 4.5 above the player's y 0, on another floor, so its fill and outline are
        // expected at alpha 0.300.
        string printed = game.Run("monster A 12 0 8 0", "monster Up 11 4.5 6 0", "set Outlines Thickness = 3",
            "set Outlines Monsters = #0000FF", "open", "wait 0.1", "print");
        Assert.Equal(new[] { "size 0.096 fill RGBA(1.000, 0.000, 0.000, 1.000), outline 0.230 RGBA(0.000, 0.000, 1.000, 1.000) on",
                             "size 0.096 fill RGBA(1.000, 0.000, 0.000, 0.300), outline 0.230 RGBA(0.000, 0.000, 1.000, 0.300) on" },
                     game.Lines(printed, Monster).Select(line => line.Substring(line.IndexOf("size"))));

        printed = game.Run("set Outlines Thickness = 0", "wait 0.1", "print");
        Assert.All(game.Lines(printed, Monster), line => Assert.EndsWith(" off", line));
    }

    [Fact]
    public void J6_ZoomScalesCameraBackdropAndIconsButNotInTheShop()
    {
        using Game game = new();
        // Zoom 9 is expected to give camera size 6.000, and the 2.667 in the backdrop scale is
        // 6.000 divided by the default zoom 2.25.
        string printed = game.Run("monster A 12 0 8 0", "set Map Zoom = 9", "open", "wait 0.1", "print");
        Assert.Contains("camera size 6.000 at (1.067, 10.000, -0.533)", printed);
        Assert.Contains("backdrop scale (2.667, 1.000, 2.667)", printed);
        Assert.Contains("graphic scale (0.596, 0.596, 0.596)", printed);
        Assert.Contains(Monster + "(1.200, -99.840, 0.800), size 0.191", printed);
        Transform backdrop = game.Scene.Map!.OverLayerParent.parent!.Cast<Transform>().Single(child => child.name == "Mappy Backdrop");
        Assert.Equal(new[] { "Backdrop", "Scanlines" }, backdrop.Cast<Transform>().Select(child => child.name));

        // In the shop level the reopened map is expected at camera size 2.250 whatever the zoom
        // entry says, with no monster dots.
        printed = game.Run("level shop", "close", "open", "wait 0.1", "print");
        Assert.Contains("camera size 2.250 at (0.400, 10.000, -0.200)", printed);
        Assert.Empty(game.Lines(printed, Monster));
    }

    [Fact]
    public void J6_WithoutACameraOnlyTheZoomIsOff()
    {
        using Game game = new(camera: false);
        Assert.Contains("[Warning:     Mappy] Map camera not found, the zoom setting has no effect.", game.Log);
        string printed = game.Run("monster A 12 0 8 0", "open", "wait 0.1", "print");
        Assert.Contains(Monster + "(1.200, -99.840, 0.800), size 0.096", printed);
    }

    [Fact]
    public void J7_EditedSettingsApplyWhileRunning()
    {
        using Game game = new();
        // The count is read after half a second, so the check below can ask for exactly one more
        // redraw.
        game.Run("monster A 12 0 8 0", "open", "wait 0.5");
        int redraws = game.Scene.Map!.ActiveParent.GetComponentInChildren<CameraUpdate>(true).Redraws;
        // Three settings change but only one 0.02 wait follows, so a single added redraw must
        // carry the new zoom, colour and dot size together.
        string printed = game.Run("set Map Zoom = 4.5", "set Colors Monsters = yellow", "set Map Monster dot size = 100", "wait 0.02", "print");
        Assert.Contains($"camera size 4.500 at (0.800, 10.000, -0.400), redraws {redraws + 1}", printed);
        Assert.Contains(Monster + "(1.200, -99.840, 0.800), size 0.195 fill RGBA(1.000, 1.000, 0.000, 1.000)", printed);
    }

    [Fact]
    public void J8_ColourEntriesParseOrFallBackWithAWarning()
    {
        using Game game = new();
        // 00FF00 has no leading # yet is expected to parse as green; the invalid outline entry
        // falls back to auto, which gives black here.
        string printed = game.Run("friend Anna 8 0 4", "set Colors Friends alive = 00FF00", "set Outlines Friends alive = notacolor",
            "open", "wait 0.1", "print");
        Assert.Contains("[Warning:     Mappy] 'notacolor' is not a valid color for 'Outlines / Friends alive', using auto.", printed);
        Assert.Contains("fill RGBA(0.000, 1.000, 0.000, 1.000), outline 0.226 RGBA(0.000, 0.000, 0.000, 1.000) on", printed);

        // A bad fill entry falls back to its default #FFFFFF rather than to auto, as the warning
        // text says.
        printed = game.Run("set Colors Friends alive = notacolor", "wait 0.1", "print");
        Assert.Contains("'notacolor' is not a valid color for 'Colors / Friends alive', using #FFFFFF.", printed);
        Assert.Contains("fill RGBA(1.000, 1.000, 1.000, 1.000)", printed);
    }

    [Fact]
    public void J9_OneRaisedMarkerPerDiscoveredValuable()
    {
        using Game game = new();
        string printed = game.Run("valuable Gem 9 0 6", "valuable Vase 15 0 3", "valuable Hidden 20 0 0", "discover Gem",
            "open", "wait 0.1", "print");
        Assert.Equal(new[] { "marker Gem at (0.900, -100.000, 0.600), sprite height 0.135" }, game.Lines(printed, "marker"));

        // The marker Gem line and the discovery of Vase must leave Gem with one marker, and Vase's
        // marker must show within 0.3 seconds while the map stays open.
        printed = game.Run("marker Gem", "discover Vase", "wait 0.3", "print");
        Assert.Equal(new[] { "marker Gem at (0.900, -100.000, 0.600), sprite height 0.135", "marker Vase at (1.500, -100.000, 0.300), sprite height 0.135" },
                     game.Lines(printed, "marker"));
    }

    [Fact]
    public void J10_OpeningPlacesTheIconMarkersAndLayers()
    {
        using Game game = new();
        // The last number turns the player 90 degrees, expected as the quaternion (0, 0.707, 0,
        // 0.707) about y, since sin 45° and cos 45° are both 0.707.
        string printed = game.Run("valuable Gem 9 0 6", "discover Gem", "player 10 0 5 90", "open", "wait 0.1", "print");
        Assert.Contains("player icon at (1.000, -100.000, 0.500) local (1.000, 0.000, 0.500) rotation (0.000, 0.707, 0.000, 0.707)", printed);
        Assert.Contains("layers 0: 0.000, 1: -1.500, 2: -5.000, player layer 0", printed);
        Assert.Contains("redraws 5", printed);

        // With the player up at y 4.5, layer 1 becomes the player's layer and sits at offset 0
        // while layer 0 drops to -1; Gem's move shows after one 0.02 wait.
        printed = game.Run("close", "move Gem 12 0 6", "player 10 4.5 5", "open", "wait 0.02", "print");
        Assert.Contains("marker Gem at (1.200, -100.000, 0.600)", printed);
        Assert.Contains("layers 0: -1.000, 1: 0.000, 2: -1.500, player layer 1", printed);
    }

    // Another game build is played by making the lookup of one private field fail, in a fresh copy of Mappy.
    [Fact]
    public void J11_AMissingGameFieldKeepsMappyOff()
    {
        using Game game = new();
        // The prefix makes only the lookup of updateTimer return null, so the copy of Mappy loaded
        // below meets one missing field.
        Harmony harmony = new("Mappy.Tests.J11");
        harmony.Patch(AccessTools.Method(typeof(AccessTools), nameof(AccessTools.Field), new[] { typeof(Type), typeof(string) }),
                      prefix: new HarmonyMethod(typeof(JobTests), nameof(RenamedField)));
        int patches = MappyPatches();
        try
        {
            // A collectible load context gives a separate copy of Mappy.dll with its own Plugin
            // type; AddComponent runs its Awake at once, as the new game object is active.
            AssemblyLoadContext context = new("other game build", isCollectible: true);
            Assembly mappy = context.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Mappy.dll"));
            new GameObject("Mappy").AddComponent(mappy.GetType("Mappy.Plugin")!);
        }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Contains("[Error  :     Mappy] Mappy does not match this game version and stays off: ", game.Log);
        Assert.Equal(1, Game.Count(game.Log, "Mappy 1.3.0 loaded."));
        Assert.Equal(patches, MappyPatches());
    }

    /// <summary>
    /// Counted by owner id, so the test's own prefix is left out; taken before and after the copy
    /// loads, the two totals must match.
    /// </summary>
    private static int MappyPatches() =>
        Harmony.GetAllPatchedMethods().Sum(method => Harmony.GetPatchInfo(method).Postfixes.Count(patch => patch.owner == Plugin.Guid));

    /// <summary>
    /// Harmony binds name to the argument of that name; returning false skips the real lookup and
    /// returns the null in __result, while any other name runs normally.
    /// </summary>
    private static bool RenamedField(string name, ref FieldInfo? __result)
    {
        if (name != "updateTimer") return true;
        __result = null;
        return false;
    }
}
