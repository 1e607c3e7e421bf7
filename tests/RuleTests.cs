// The rules the jobs rest on: colour entries, floors, where a monster or a dead friend is, and the
// monster size table.
using BepInEx.Configuration;
using BepInEx.Logging;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mappy.Tests;

public class RuleTests
{
    private const string Monster = "dot Mappy Monster at ";

    /// <summary>
    /// Adds one 0.02 wait and a print to the given lines; Single fails unless exactly one printed
    /// line starts with kind, and 23 characters cut out its position.
    /// </summary>
    private static string DotAt(Game game, string kind, params string[] lines) =>
        game.Lines(game.Run(lines.Append("wait 0.02").Append("print").ToArray()), kind).Single().Substring(kind.Length, 23);

    [Fact]
    public void ColorSettingParsesFallsBackAndPicksAutoOutlines()
    {
        Plugin.Log = new ManualLogSource("Test");
        ConfigFile config = new(Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.cfg"));
        ColorSetting Setting(string text, string fallback)
        {
            // The key joins text and fallback so each call binds a new entry whose default is
            // fallback, and its value is then set to text.
            ConfigEntry<string> entry = config.Bind("S", text + fallback, fallback, "");
            entry.Value = text;
            return new ColorSetting(entry);
        }
        Assert.Equal(new Color(0, 1, 0), Setting(" 00FF00 ", "#FF0000").Value);
        Assert.Equal(new Color(1, 1, 0), Setting("yellow", "#FF0000").Value);
        Assert.Equal(new Color(1, 0, 0), Setting("auto", "#FF0000").Value); // auto only where the default is auto
        Assert.Equal(new Color(1, 0, 0), Setting("#F00", "auto").OutlineFor(Color.white));

        ColorSetting auto = Setting("AUTO", "auto"), mistake = Setting("notacolor", "auto");
        // Both AUTO in capitals and an invalid text with an auto default pick the outline by fill:
        // black on red, 0.85 grey on blue.
        foreach (ColorSetting setting in new[] { auto, mistake })
        {
            Assert.Equal(Color.black, setting.OutlineFor(new Color(1, 0, 0)));
            Assert.Equal(new Color(0.85f, 0.85f, 0.85f), setting.OutlineFor(new Color(0, 0, 1)));
        }

        ConfigEntry<string> changing = config.Bind("S", "changing", "#000000", "");
        ColorSetting reparsed = new(changing);
        // Set after the ColorSetting was built, so Value must follow later edits of the entry.
        changing.Value = "cyan";
        Assert.Equal(new Color(0, 1, 1), reparsed.Value);
    }

    [Fact]
    public void DotsAtTheTopOfTheFloorBelowTheNextAreOnIt()
    {
        using Game game = new();
        string printed = game.Run("monster Low 12 3.3 8 0", "monster High 14 3.4 8 0", "open", "wait 0.1", "print");
        // Offset 31 past fill lands on the alpha of the fill colour, so Low at y 3.3 counts as on
        // the player's floor (1.000) and High at 3.4 as another floor (0.300).
        Assert.Equal(new[] { "1.000)", "0.300)" }, game.Lines(printed, Monster).Select(line => line.Substring(line.IndexOf("fill") + 31, 6)));
    }

    [Fact]
    public void MonsterIsWhereItsCentreOrRigidbodyIs()
    {
        using Game game = new();
        // After the move the rigidbody is at 16 0 9 while the enemy object stays at 12 0 8, as the
        // second and last asserts show.
        game.Run("monster A 12 0 8 0", "move A 16 0 9", "open");
        Enemy enemy = LevelGenerator.Instance.EnemyParent.GetComponentInChildren<Enemy>(true);
        enemy.CenterTransform.localPosition = new Vector3(10, 0, 0);
        // The centre at local x 10 under the rigidbody at 16 0 9 gives world x 26 and z 9, printed
        // as 2.600 and 0.900.
        Assert.Equal("(2.600, -99.840, 0.900)", DotAt(game, Monster)); // the centre, under the rigidbody
        enemy.CenterTransform = new GameObject("Elsewhere") { transform = { position = new Vector3(30, 0, 30) } }.transform;
        Assert.Equal("(1.600, -99.840, 0.900)", DotAt(game, Monster)); // a centre elsewhere: the rigidbody
        GameFields.Rigidbody(enemy) = null;
        // With no rigidbody the centre is used wherever it is, here 30 0 30.
        Assert.Equal("(3.000, -99.840, 3.000)", DotAt(game, Monster));
        enemy.CenterTransform = null;
        Assert.Equal("(1.200, -99.840, 0.800)", DotAt(game, Monster)); // the enemy itself
    }

    [Fact]
    public void UnexploredRoomsHideMonstersOnlyWhileTheSettingIsOn()
    {
        using Game game = new();
        game.Run("room 40 2 5 20 4 20 unexplored", "monster A 40 0 5 0", "open");
        Assert.Empty(game.Lines(game.Run("wait 0.02", "print"), Monster));
        Assert.Equal("(4.000, -99.840, 0.500)", DotAt(game, Monster, "set Map Hide monsters in unexplored rooms = false"));
    }

    [Fact]
    public void DeadFriendIsAtTheAvatarUnlessItsHeadIsInTheLevel()
    {
        using Game game = new();
        const string friend = "dot Mappy Friend at ";
        game.Run("friend Ben 6 0 9", "open");
        PlayerAvatar ben = GameDirector.instance.PlayerList.Last();
        GameFields.IsDisabled(ben) = true; // either flag counts as dead
        Assert.Equal("(0.600, -99.860, 0.900)", DotAt(game, friend)); // head parked at y 1000
        // y 999 still counts as inside the level, so the dot moves to the head at 7 12; with NaN
        // the avatar at 6 9 is used.
        Assert.Equal("(0.700, -99.860, 1.200)", DotAt(game, friend, "die Ben 7 999 12"));
        Assert.Equal("(0.600, -99.860, 0.900)", DotAt(game, friend, "die Ben 7 NaN 12"));
        Object.Destroy(GameFields.DeathHead(ben)!.gameObject);
        // Destroy takes effect only at the end of a frame, so the wait lets the head go before the
        // print.
        Assert.Equal("(0.600, -99.860, 0.900)", DotAt(game, friend, "wait 0.02"));
    }

    [Fact]
    public void DifficultiesBeyondTheTableTakeItsEnds()
    {
        using Game game = new();
        string printed = game.Run("monster Low 12 0 8 -1", "monster High 14 0 8 7", "open", "wait 0.1", "print");
        // -1 gives difficulty 0's 0.096 and 7 gives difficulty 2's 0.208, the sizes J3 shows for
        // the two ends.
        Assert.Equal(new[] { "size 0.096", "size 0.208" }, game.Lines(printed, Monster).Select(line => line.Substring(line.IndexOf("size"), 10)));
    }
}
