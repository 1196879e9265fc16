/*
 * Serves as the BepInEx entry point. Awake stores the singleton, binds the two recovery settings,
 * applies the Harmony patches found in this assembly, adds the lobby menu buttons and hooks scene
 * changes, and OnDestroy removes the scene hook and the patches. The static Log, Warn and Notice
 * helpers go through Instance, so they need Awake to have run.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;

namespace QuaneLia;

// MenuLib supplies REPO's in-game menu environment.
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin(Id, "QuaneLia", Version)]
sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "dorrolin.quanelia";
    internal const string Version = "1.1.2";

    internal static Plugin Instance { get; private set; }

    Harmony _harmony;
    internal ConfigEntry<bool> KeepSaveOnWipe { get; private set; }
    internal ConfigEntry<bool> OneHealthOnRetry { get; private set; }

    void Awake()
    {
        // Assigned first, because the patches and the helpers below read Instance.
        Instance = this;
        KeepSaveOnWipe = Config.Bind("Recovery", "KeepSaveOnWipe", true,
            "Keep the checkpoint when the entire team dies.");
        OneHealthOnRetry = Config.Bind("Recovery", "OneHealthOnRetry", true,
            "Start every player at 1 HP when resuming a level after a team wipe.");

        _harmony = new Harmony(Id);
        // Applies every HarmonyPatch class in this assembly, including the nested classes in
        // LobbyRecreation and RunRecovery.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        // MenuLib calls this delegate every time the lobby page is built.
        MenuAPI.AddElementToLobbyMenu(LobbyMenus.AddButtons);
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += LobbyReadiness.ResetOnSceneChange;
        Logger.LogInfo("QuaneLia loaded.");
    }

    void OnDestroy()
    {
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= LobbyReadiness.ResetOnSceneChange;
        _harmony?.UnpatchSelf();
    }

    internal static void Log(string message) => Instance.Logger.LogInfo(message);
    internal static void Warn(string message) => Instance.Logger.LogWarning(message);

    internal static void Notice(string title, string message)
    {
        // The notice is dropped when no MenuManager exists.
        if (MenuManager.instance)
            MenuManager.instance.PagePopUp(title, new UnityEngine.Color(1f, 0.55f, 0f), message, "OK", false);
    }
}
