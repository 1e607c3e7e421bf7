/*
 * Binds the settings, forces the game field lookups and applies the Harmony patches that attach
 * the overlay to the map. Only the zoom setting pushes changes to the overlay directly; the other
 * numbers are read on every refresh, and colour entries re-parse themselves when they change. If a
 * field lookup fails, no patch is applied and the error is logged. ColorSetting turns a text entry
 * into a colour, or into an automatic outline colour.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mappy;

// Draws monsters, friends and the round valuable markers onto REPO's own map UI
// and its zoom level.
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "REPO.Mappy";
    public const string Name = "Mappy";
    public const string Version = "1.3.0";
    /// <summary>
    /// The map camera size used in the shop, the arena and the lobby, and the default for the zoom
    /// setting.
    /// </summary>
    public const float VanillaZoom = 2.25f;

    private const string ColorHelp = "Hex code (#RRGGBB) or a color name such as red, white, black, yellow, orange, cyan, purple.";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<float> Zoom = null!;
    internal static ConfigEntry<bool> HideUnexplored = null!;
    internal static ConfigEntry<int> MonsterDotSize = null!;
    internal static ConfigEntry<float> OutlineThickness = null!;
    internal static ColorSetting MonsterColor = null!;
    internal static ColorSetting FriendColor = null!;
    internal static ColorSetting DeadFriendColor = null!;
    internal static ColorSetting MonsterOutline = null!;
    internal static ColorSetting FriendOutline = null!;
    internal static ColorSetting DeadFriendOutline = null!;

    private void Awake()
    {
        Log = Logger;
        // Detaches the plugin object and hides it, so it is neither shown in the hierarchy nor
        // saved with a scene.
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Zoom = Config.Bind("Map", "Zoom", VanillaZoom,
            new ConfigDescription("How much of the level the map shows. 2.25 = vanilla, higher = zoomed out, lower = zoomed in.",
                                  new AcceptableValueRange<float>(1, 6)));
        Zoom.SettingChanged += (_, _) => MapOverlay.SettingsChanged();
        HideUnexplored = Config.Bind("Map", "Hide monsters in unexplored rooms", true,
            "If true, monsters stay hidden while they are in a room that is still black on the map.");
        // Read as a percentage: the allowed range of 25 to 200 becomes a dot scale of 0.25 to 2.
        MonsterDotSize = Config.Bind("Map", "Monster dot size", 80,
            new ConfigDescription("Size of monster dots in percent. 100 = size before version 1.3.0. All tiers scale equally, so they stay distinguishable.",
                                  new AcceptableValueRange<int>(25, 200)));
        MonsterColor = new ColorSetting(Config.Bind("Colors", "Monsters", "#FF0000", $"Color of monster dots. {ColorHelp}"));
        FriendColor = new ColorSetting(Config.Bind("Colors", "Friends alive", "#FFFFFF", $"Color of living friends. {ColorHelp}"));
        DeadFriendColor = new ColorSetting(Config.Bind("Colors", "Friends dead", "#000000", $"Color of dead friends (shown where their head is). {ColorHelp}"));
        // Multiplies the 0.028 outline width per side; 3 gives 0.084, and 0 switches the outline
        // renderer off.
        OutlineThickness = Config.Bind("Outlines", "Thickness", 1f,
            new ConfigDescription("Thickness of the outline around every dot. 0 = no outline, 1 = default.",
                                  new AcceptableValueRange<float>(0, 3)));
        MonsterOutline = new ColorSetting(Config.Bind("Outlines", "Monsters", ColorSetting.Auto,
            $"Outline color of monster dots. '{ColorSetting.Auto}' picks black or light gray, whichever stands out. {ColorHelp}"));
        FriendOutline = new ColorSetting(Config.Bind("Outlines", "Friends alive", ColorSetting.Auto,
            $"Outline color of living friends. '{ColorSetting.Auto}' picks black or light gray, whichever stands out. {ColorHelp}"));
        DeadFriendOutline = new ColorSetting(Config.Bind("Outlines", "Friends dead", ColorSetting.Auto,
            $"Outline color of dead friends. With thickness 0, black dots are invisible in unexplored rooms. '{ColorSetting.Auto}' picks black or light gray, whichever stands out. {ColorHelp}"));

        try
        {
            // Fail here, not in a patch, if a field disappears in a game update.
            RuntimeHelpers.RunClassConstructor(typeof(GameFields).TypeHandle);
            // Reached only if every GameFields lookup succeeded; a missing field surfaces as an
            // exception from the type initializer and is caught below.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }
        catch (Exception exception)
        {
            Log.LogError("Mappy does not match this game version and stays off: " + exception);
            return;
        }
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    /// <summary>
    /// Only warns: for each listed GUID found among the loaded plugins, a warning is logged and
    /// nothing else changes.
    /// </summary>
    private void Start()
    {
        // These mods draw their own dots and change the map zoom.
        foreach (string guid in new[] { "Nubez.TheEverythingMap", "BetterMap" })
            if (Chainloader.PluginInfos.ContainsKey(guid))
                Log.LogWarning($"'{guid}' is installed too. Please disable it: it draws its own dots and overrides the map zoom.");
    }
}

// One colour setting: a hex code or a color name such as red, white, black, yellow, orange, cyan, purple.
// A name resolves through UnityEngine.ColorUtility.TryParseHtmlString. Outline
// settings may also be auto, which picks black or light gray, whichever stands
// out on the dot.
internal sealed class ColorSetting
{
    /// <summary>
    /// Recognised only for entries whose default is auto, and compared without regard to case.
    /// </summary>
    public const string Auto = "auto";

    private readonly ConfigEntry<string> entry;
    /// <summary>
    /// Null means auto, or an invalid entry whose default is auto.
    /// </summary>
    private Color? parsed;

    public ColorSetting(ConfigEntry<string> entry)
    {
        this.entry = entry;
        Parse();
        // Re-parsed whenever the setting changes, so dots pick up the new colour on the next
        // refresh.
        entry.SettingChanged += (_, _) => Parse();
    }

    // White while nothing is parsed: the setting is auto, or an invalid code without fallback.
    public Color Value => parsed ?? Color.white;

    public Color OutlineFor(Color dot)
    {
        if (parsed.HasValue) return parsed.Value;

        // Perceptual luminance - green reads as bright, so it needs its own contrast.
        float luminance = 0.2126f * dot.r + 0.7152f * dot.g + 0.0722f * dot.b;
        // Pure red gives 0.21, so black; black gives 0 and pure blue gives 0.07, both under 0.12,
        // so light gray.
        return luminance < 0.12f ? new Color(0.85f, 0.85f, 0.85f) : Color.black;
    }

    private void Parse()
    {
        // A null entry reads as empty, and surrounding spaces are ignored.
        string text = (entry.Value ?? "").Trim();
        string fallback = (string)entry.DefaultValue;

        if (fallback == Auto && text.Equals(Auto, StringComparison.OrdinalIgnoreCase))
        { parsed = null; return; }

        // The second try also accepts a code typed without its '#', such as FF0000.
        if (ColorUtility.TryParseHtmlString(text, out Color color) ||
            ColorUtility.TryParseHtmlString("#" + text, out color))
        { parsed = color; return; }

        // A non-auto default replaces the bad text, so an invalid monster colour falls back to
        // #FF0000, while an invalid outline entry falls back to auto.
        parsed = fallback != Auto && ColorUtility.TryParseHtmlString(fallback, out color) ? color : null;
        Plugin.Log.LogWarning($"'{text}' is not a valid color for '{entry.Definition.Section} / {entry.Definition.Key}', using {fallback}.");
    }
}
