/*
 * Tests wipe recovery: on a team wipe the save is kept and a retry file beside it records a level
 * count and level name, and the next start replays that level from the reloaded checkpoint, at one
 * health when OneHealthOnRetry is on. With KeepSaveOnWipe off, the wipe deletes the save instead.
 * A checkpoint that cannot load makes start refuse with a popup, and new runs are written only
 * once their first level is generated. The theory pins the exact format the retry file needs
 * before its level is used.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace QuaneLia.Tests;

public class RecoveryTests : GameTest
{
    /// <summary>
    /// Path of backup.json under a save id, used to tell whether anything was saved for that run.
    /// </summary>
    static string Backup(string id) => StatsManager.SaveFile(id, "backup.json");

    [Fact]
    public void ATeamWipeKeepsTheCheckpointUnlessTurnedOff()
    {
        // A wipe on a run at level 2 sends the team to the arena and writes the count and the
        // current level name, one per line, to the retry file, while the save file stays.
        Play("wipe-a", 2);
        Wipe();
        Assert.True(SemiFunc.RunIsArena());
        Assert.Equal(new[] { "2", "Level - Factory" }, File.ReadAllLines(StatsManager.SaveFile("wipe-a", "quanelia-retry.txt")));
        Assert.True(File.Exists(StatsManager.SaveFile("wipe-a")));

        // With KeepSaveOnWipe off, the same wipe after a fresh pick and start removes the save.
        SetConfig("KeepSaveOnWipe", false);
        Save("wipe-b", 2);
        Run.ChangeLevel(false, false);
        Engine.Frame();
        Pick("wipe-b");
        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
        Wipe();
        Assert.False(SavedRuns.Exists("wipe-b"));
    }

    [Fact]
    public void TheWipedLevelIsReplayedFromTheReloadedCheckpointAtOneHealth()
    {
        Play("retry-a", 2);
        PhotonNetwork.AddRemotePlayer("Guest", "76561198000000002");
        Run.ChangeLevel(true, false);
        Engine.Frame();
        Wipe();
        Run.ChangeLevel(false, false);
        Engine.Frame();
        Assert.Equal(3, Run.levelsCompleted);
        // The sync counter is recorded here so the assertion after start can count exactly what
        // start sent.
        int syncs = PunManager.instance.syncs;

        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
        // A player who joins after the start also gets one health, the replayed level is the wiped
        // one, and start sends exactly two syncs.
        PhotonNetwork.AddRemotePlayer("Late", "76561198000000003");
        Assert.Equal("Level - Harbor", Run.levelCurrent.name);
        Assert.Equal(new[] { 1, 1, 1 }, SemiFunc.PlayerGetList().Select(a => a.health));
        Assert.Equal(syncs + 2, PunManager.instance.syncs);

        // The next completed level continues normally instead of replaying the wiped one again.
        Run.ChangeLevel(true, false);
        Assert.Equal("Level - Mansion", Run.levelCurrent.name);
    }

    [Fact]
    public void SinglePlayerReloadsTheKeptCheckpointWhenTheArenaIsSetUp()
    {
        Save("solo-a", 2);
        // Single player loads through the saves page rather than the lobby picker; leaving the
        // arena lands on the wiped level with a count of 3.
        var saves = (MenuPageSaves)Menu.PageOpen(MenuPageIndex.Saves);
        saves.SelectSave("solo-a");
        saves.OnLoadGame();
        Run.ChangeLevel(true, false);
        Engine.Frame();
        Wipe();
        Run.ChangeLevel(false, false);
        Assert.Equal(("Level - Harbor", 3), (Run.levelCurrent.name, Run.levelsCompleted));
    }

    [Fact]
    public void StartIsRefusedWhenTheKeptCheckpointCannotLoad()
    {
        Play("broken-a", 2);
        Wipe();
        // Corrupting the save after the wipe makes start stay in the lobby menu and show a popup.
        File.WriteAllText(StatsManager.SaveFile("broken-a"), "{");
        Run.ChangeLevel(false, false);
        Engine.Frame();
        MenuPageLobby.instance.ButtonStart();
        Assert.True(SemiFunc.RunIsLobbyMenu());
        Assert.Equal("Checkpoint unavailable", Menu.popUpHeader);
    }

    [Fact]
    public void ANewRunIsSavedWhenItsFirstLevelIsGenerated()
    {
        Host();
        // A new game has no file until start generates its first level.
        OpenPicker().OnNewGame();
        Assert.False(SavedRuns.Exists(SavedRuns.Current));
        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
        Assert.True(File.Exists(StatsManager.SaveFile(SavedRuns.Current)));
    }

    [Fact]
    public void NothingIsSavedDuringARecreationOrInTheArenaOfAKeptWipe()
    {
        // Neither recreating the lobby nor a wipe with the save kept writes a backup file for the
        // run.
        Save("keep-a", 1);
        Host();
        Pick("keep-a");
        Recreate();
        Assert.False(File.Exists(Backup("keep-a")));
        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
        Wipe();
        Assert.False(File.Exists(Backup("keep-a")));
    }

    /// <summary>
    /// A count line and a non-blank level name line, with nothing after them, select the named
    /// level; a count with a leading space or plus sign, an extra line, or a blank name falls back
    /// to the normal next level. Health is 1 only when the named level is used with
    /// OneHealthOnRetry on, and 100 otherwise.
    /// </summary>
    [Theory]
    [InlineData("3\nLevel - Harbor\n", true, "Level - Harbor")]
    [InlineData("3\nLevel - Harbor\n", false, "Level - Harbor")]
    [InlineData(" 3\nLevel - Harbor\n", true, "Level - Factory")]
    [InlineData("+3\nLevel - Harbor\n", true, "Level - Factory")]
    [InlineData("3\nLevel - Harbor\nmore\n", true, "Level - Factory")]
    [InlineData("3\n \n", true, "Level - Factory")]
    public void ARetryFileOfACountAndALevelNameChoosesTheLevel(string retry, bool oneHealth, string level)
    {
        SetConfig("OneHealthOnRetry", oneHealth);
        // A fresh id per case keeps the inline cases from sharing a save folder.
        var id = "rule-" + Guid.NewGuid().ToString("N");
        Save(id, 3);
        File.WriteAllText(StatsManager.SaveFile(id, "quanelia-retry.txt"), retry);
        Host();
        Pick(id);
        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
        Assert.Equal(level, Run.levelCurrent.name);
        Assert.Equal(oneHealth && level == "Level - Harbor" ? 1 : 100, SemiFunc.PlayerGetList().Single().health);
    }
}
