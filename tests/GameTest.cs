using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Steamworks.Data;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The hosts and the plugin keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneLia.Tests;

/// <summary>Starts the stand-in game in a fresh data folder and loads the plugin as the loader does.</summary>
public abstract class GameTest : IDisposable
{
    readonly string _data = Directory.CreateTempSubdirectory("quanelia-test-").FullName;
    protected readonly BaseUnityPlugin Plugin;

    protected GameTest()
    {
        ManualLogSource.Lines.Clear();
        GameBoot.Start(_data);
        Plugin = Chainloader.Load(Assembly.Load("QuaneLia")).Single();
        Engine.Frame();
    }

    public void Dispose()
    {
        Object.Destroy(Plugin ? Plugin.gameObject : null);
        Engine.Reset();
        Directory.Delete(_data, true);
    }

    protected static MenuManager Menu => MenuManager.instance;
    protected static RunManager Run => RunManager.instance;
    protected static Lobby SteamLobby => SteamLobbyManager.instance.currentLobby;
    protected static T Find<T>() where T : Component => Object.FindObjectOfType<T>();

    protected static REPOButton Button(string label) =>
        Object.FindObjectsOfType<REPOButton>().SingleOrDefault(b => b.labelTMP.text.EndsWith(label));

    /// <summary>Hosts from the main menu as a player does.</summary>
    protected static void Host(string region = "eu")
    {
        Find<MenuPageMain>().ButtonHostGame();
        Find<MenuPageRegions>().PickRegion(region);
        Engine.Frame(2);
    }

    /// <summary>Writes a save to disk as the game does.</summary>
    protected static void Save(string id, int levelsCompleted)
    {
        Directory.CreateDirectory(StatsManager.SaveFolder(id));
        File.WriteAllText(StatsManager.SaveFile(id), $"{{\"levelsCompleted\":{levelsCompleted},\"playerHealth\":{{}}}}");
    }

    /// <summary>Opens the lobby's "Change Save" picker.</summary>
    protected static MenuPageSaves OpenPicker()
    {
        Button("Change Save").Click();
        Engine.Frame();
        return Find<MenuPageSaves>();
    }

    /// <summary>Picks the save in the lobby's "Change Save" picker.</summary>
    protected static MenuPageSaves Pick(string id)
    {
        var picker = OpenPicker();
        picker.SelectSave(id);
        picker.OnLoadGame();
        return picker;
    }

    /// <summary>Hosts a lobby with the save and starts its run.</summary>
    protected static void Play(string id, int levelsCompleted)
    {
        Save(id, levelsCompleted);
        Host();
        Pick(id);
        MenuPageLobby.instance.ButtonStart();
        Engine.Frame();
    }

    /// <summary>Recreates the lobby and waits for it to open.</summary>
    protected static void Recreate()
    {
        Button("Recreate Lobby").Click();
        Engine.Frame(5);
    }

    /// <summary>Every player dies; the game moves on the next frame.</summary>
    protected static void Wipe()
    {
        foreach (var avatar in SemiFunc.PlayerGetList()) avatar.PlayerDeath();
        Engine.Frame();
    }

    protected void SetConfig(string key, bool value) => Plugin.Config.Bind("Recovery", key, true).Value = value;

    protected static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
}
