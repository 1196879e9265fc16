/*
 * Adds lobby-menu buttons that let the host change which save the lobby's run uses and recreate a
 * lobby it owns, and reuses the saves page as a save picker for that. OpenSavePicker opens the
 * saves page on top of the lobby and stores it in _picker. Harmony prefixes on that page compare
 * each instance against _picker and take over its back, new-game, load and edit actions only for
 * that instance, returning false to skip the original method. Saves pages opened any other way run
 * unchanged. A separate patch on region picking starts hosting as soon as a region is chosen,
 * without showing the save list.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MenuLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace QuaneLia;

/// <summary>The lobby-menu shortcuts. No vanilla lobby controls are changed or hidden.</summary>
internal static class LobbyMenus
{
    /// <summary>
    /// Set only in OpenSavePicker; every picker patch identifies the picker by reference equality
    /// with this instance.
    /// </summary>
    private static MenuPageSaves? _picker;

    /// <summary>
    /// Checked again inside each picker action, because hosting rights, the lobby state or a lobby
    /// recreation can change while the picker is open.
    /// </summary>
    internal static bool CanChooseSave =>
        PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && RunManager.instance &&
        SemiFunc.RunIsLobbyMenu() && SavedRuns.CanSave &&
        !LobbyRecreation.Busy && !LobbyRecreation.Restarting(RunManager.instance);

    internal static void AddButtons(Transform parent)
    {
        // The buttons are added only if at least one of them can apply. Change Save tests only
        // SavedRuns.CanSave, so OpenSavePicker checks CanChooseSave again when it is clicked.
        if (!CanChooseSave && !LobbyRecreation.TryGetOwnedLobby(out _))
            return;

        if (SavedRuns.CanSave)
            AddLobbyButton("Change Save", "Выбрать сейв", OpenSavePicker, parent, 22f, 134f);
        if (LobbyRecreation.TryGetOwnedLobby(out _))
        {
            // The lobby page is looked up once, when the button is created, and the click handler
            // passes that same instance to LobbyRecreation.Begin.
            var page = parent.GetComponent<MenuPageLobby>();
            AddLobbyButton("Recreate Lobby", "Пересоздать лобби",
                () => LobbyRecreation.Begin(page), parent, 164f, 173f);
        }
    }

    internal static string Text(string english, string russian)
    {
        var locale = LocalizationSettings.SelectedLocale;
        // A locale code such as "ru" or "ru-RU" selects the Russian text; "en", or no selected
        // locale, selects English.
        return locale is not null && locale.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? russian
            : english;
    }

    // Both controls share the same baseline and a fixed size.
    private static void AddLobbyButton(string english, string russian, Action click, Transform parent,
        float x, float width)
    {
        // Both buttons sit at y = 100. Change Save spans x 22 to 156 and Recreate Lobby starts at
        // 164, so there is an 8-unit gap between them.
        var button = MenuAPI.CreateREPOButton(Text(english, russian), click, parent, new Vector2(x, 100f));
        button.name = $"QuaneLia - {english}";
        button.labelTMP.fontSize = 23f;
        button.overrideButtonSize = new Vector2(width, 29f);
    }

    private static void OpenSavePicker()
    {
        if (!CanChooseSave)
            return;
        // The page is opened on top of the lobby, which stays underneath; CloseSavePicker depends
        // on that stacking.
        _picker = MenuManager.instance.PageOpenOnTop(MenuPageIndex.Saves).GetComponent<MenuPageSaves>();
    }

    private static void CloseSavePicker(MenuPageSaves picker)
    {
        var manager = MenuManager.instance;
        // The lobby under the picker is reactivated first, and only then is the Saves page closed.
        manager.PageReactivatePageUnderThisPage(picker.GetComponent<MenuPage>());
        manager.PageClose(MenuPageIndex.Saves);
    }

    /// <summary>When hosting, skip the save list: keep the picked region and host straight away.
    /// The save can be changed later from the lobby.</summary>
    [HarmonyPatch(typeof(MenuPageRegions), nameof(MenuPageRegions.PickRegion))]
    private static class HostBeforeChoosingSave
    {
        /// <summary>
        /// "type" is a non-public field, so it is read through reflection, and its enum value
        /// "HostGame" is resolved by name once.
        /// </summary>
        private static readonly FieldInfo PageType = AccessTools.Field(typeof(MenuPageRegions), "type");
        private static readonly object HostType = Enum.Parse(PageType.FieldType, "HostGame");

        private static bool Prefix(MenuPageRegions __instance, string _region)
        {
            // Region pages opened for any purpose other than hosting keep the original PickRegion
            // behaviour.
            if (!HostType.Equals(PageType.GetValue(__instance)))
                return true;

            // The assignment writes through the reference that Region returns, keeping the chosen
            // region. The game is then switched to multiplayer, all menu pages are closed, and
            // hosting starts.
            LobbyRecreation.Region(DataDirector.instance) = _region;
            SemiFunc.MainMenuSetMultiplayer();
            MenuManager.instance.PageCloseAll();
            SemiFunc.MenuActionHostGame(null, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.UpdateGameModeHeader))]
    private static class PickerHeader
    {
        private static void Postfix(MenuPageSaves __instance)
        {
            // Only the picker's header is replaced with the multiplayer-mode text; if the
            // localized string is null, the English fallback is shown.
            if (_picker == __instance)
                __instance.gameModeHeader.text = __instance.localizedMultiplayerMode
                    ?.GetLocalizedString() ?? "Multiplayer Mode";
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnGoBack))]
    private static class PickerBack
    {
        private static bool Prefix(MenuPageSaves __instance)
        {
            // Going back from the picker returns to the lobby under it instead of the original
            // navigation.
            if (_picker != __instance)
                return true;
            CloseSavePicker(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnNewGame))]
    private static class PickerNewGame
    {
        private static bool Prefix(MenuPageSaves __instance)
        {
            if (_picker != __instance)
                return true;
            // The prefix returns false even when choosing is no longer allowed, so the button then
            // does nothing and the picker stays open.
            if (CanChooseSave)
            {
                SavedRuns.StartNew();
                CloseSavePicker(__instance);
                Plugin.Log("Selected a new run in the current lobby.");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageSaves), nameof(MenuPageSaves.OnLoadGame))]
    private static class PickerLoadGame
    {
        private static bool Prefix(MenuPageSaves __instance, bool ___currentSaveFileValid,
            string ___currentSaveFileName, List<string> ___currentSaveFileBackups)
        {
            if (_picker != __instance)
                return true;
            // An invalid selection, or lost hosting rights, ignores the click and leaves the
            // picker open.
            if (!CanChooseSave || !___currentSaveFileValid)
                return false;

            var previous = SavedRuns.Current;
            // Load the selected save now. If it cannot be loaded, restore the previous save (or start a new
            // run) rather than leaving the failed one selected.
            if (!SavedRuns.Ready || previous != ___currentSaveFileName)
                if (!SavedRuns.TryLoad(___currentSaveFileName, ___currentSaveFileBackups, keepMarkerCache: true))
                {
                    // This is the recovery path. If the failed load changed the current save, the
                    // previous one is loaded again. If that also fails, a new run starts, reusing
                    // the previous name only when it is non-empty and no longer exists. For
                    // example, if the previous save "A" was deleted, the new run is StartNew("A");
                    // if "A" exists but would not load, it is StartNew(null).
                    if (!SavedRuns.Ready || SavedRuns.Current != previous)
                        if (!SavedRuns.TryLoad(previous, keepMarkerCache: true))
                            SavedRuns.StartNew(
                                string.IsNullOrEmpty(previous) || SavedRuns.Exists(previous) ? null : previous);
                    Plugin.Notice("Save unavailable", "The selected save could not be loaded.");
                    return false;
                }

            CloseSavePicker(__instance);
            Plugin.Log($"Selected save '{___currentSaveFileName}' in the current lobby.");
            return false;
        }
    }

    /// <summary>Keep the picker from deleting, renaming or restoring the save currently selected for the lobby.</summary>
    [HarmonyPatch]
    private static class ProtectSelectedSave
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // All three actions share the single prefix below.
            yield return AccessTools.Method(typeof(MenuPageSaves), nameof(MenuPageSaves.OnDeleteGame));
            yield return AccessTools.Method(typeof(MenuPageSaves), nameof(MenuPageSaves.OnRenameGame));
            yield return AccessTools.Method(typeof(MenuPageSaves), nameof(MenuPageSaves.OnRestoreSave));
        }

        private static bool Prefix(MenuPageSaves __instance, string ___currentSaveFileName)
        {
            if (_picker != __instance)
                return true;
            // After hosting rights or the lobby state are lost, all three actions are blocked.
            if (!CanChooseSave)
                return false;
            // Edits to any save other than the lobby's current one run normally.
            if (___currentSaveFileName != SavedRuns.Current)
                return true;
            Plugin.Notice("Save in use", "Choose another save before editing this one.");
            return false;
        }
    }
}
