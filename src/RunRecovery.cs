/*
 * Keeps a save on disk when the whole team dies and sends the run back to the level it died on.
 * MarkWipe records a wipe found in ChangeLevel or SaveDeleteCheck as _wipedSave, plus a two-line
 * retry file in the save folder. IsRetryLevel reloads that file whenever the selected save changes
 * and matches it by completed-level count. While a wipe is retained, delete checks and some saves
 * are suppressed, SetRunLevel picks the recorded level, and on that level players can be set to 1
 * HP as they spawn or join. Creating a save file, or the host finishing generation of a run level,
 * ends the wipe state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace QuaneLia;

/// <summary>
/// Keeps a save's checkpoint when the whole team dies, records the failed level and replays it,
/// optionally starting every player at 1 HP.
/// </summary>
static class RunRecovery
{
    /// <summary>
    /// The completed-level count and level name of the failed attempt, as stored in the retry file.
    /// </summary>
    sealed class Retry
    {
        internal readonly int LevelsCompleted;
        internal readonly string LevelName;

        internal Retry(int levelsCompleted, string levelName)
        {
            LevelsCompleted = levelsCompleted;
            LevelName = levelName;
        }
    }

    const string RetryFileName = "quanelia-retry.txt";

    // RunManager's private flag that is set when every player is dead.
    static readonly AccessTools.FieldRef<RunManager, bool> AllDead = AccessTools.FieldRefAccess<RunManager, bool>("allPlayersDead");
    /// <summary>
    /// Avatars already set to 1 HP in the current _spawnScene, so each player is seeded once per
    /// level load.
    /// </summary>
    static readonly HashSet<PlayerAvatar> SpawnedForRetry = new();
    static LevelGenerator _spawnScene;
    /// <summary>
    /// The save id that _retry was last loaded for; null forces a reload.
    /// </summary>
    static string _checkedSave;
    static Retry _retry;
    // Save whose checkpoint is being kept after a team wipe.
    static string _wipedSave;
    /// <summary>
    /// Counts only while the wiped save is still the selected one.
    /// </summary>
    static bool RetainingWipe => _wipedSave is not null && _wipedSave == SavedRuns.Current;

    /// <summary>
    /// Excludes the recording level and anything that is not a run level.
    /// </summary>
    static bool IsRunLevel(RunManager run, Level level) =>
        level && level != run.levelRecording && SemiFunc.RunIsLevel(level);

    static bool IsRetryLevel(RunManager run)
    {
        string save = SavedRuns.Current;
        // Reloads only when the selected save changes. Switching saves also drops a wipe that
        // belonged to another save.
        if (_checkedSave != save)
        {
            _checkedSave = save;
            _retry = string.IsNullOrEmpty(save) ? null : ReadRetry(save);
            if (_wipedSave != save) _wipedSave = null;
        }
        // For example, a wipe recorded at 4 completed levels matches only while levelsCompleted is
        // 4, so moving past that level ends the replay.
        return _retry is not null && run.levelsCompleted == _retry.LevelsCompleted;
    }

    static void MarkWipe(RunManager run)
    {
        string save = SavedRuns.Current;
        // Only the first wipe for a retained save is recorded.
        if (string.IsNullOrEmpty(save) || RetainingWipe) return;
        _wipedSave = save;
        _checkedSave = save;

        // The in-memory retry is set even if the file cannot be written, so the replay still works
        // in this session.
        _retry = new Retry(run.levelsCompleted, run.levelCurrent.name);

        if (!SavedRuns.Exists(save))
        {
            Plugin.Warn("The team wiped before a checkpoint reached disk.");
            return;
        }

        string path = Path.Combine(SavedRuns.Root, save, RetryFileName);
        // The data goes to a temporary file first and then replaces or moves into place, so the
        // retry file is never left half written.
        string temporary = path + ".tmp";
        try
        {
            File.WriteAllLines(temporary, new[]
            {
                run.levelsCompleted.ToString(CultureInfo.InvariantCulture),
                run.levelCurrent.name
            });
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
            // levelsCompleted counts from zero, so 0 completed levels logs level 1.
            Plugin.Log($"Kept the checkpoint for level {run.levelsCompleted + 1} after a team wipe.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Plugin.Warn("Could not record the retry level: " + ex.Message);
        }
    }

    static Retry ReadRetry(string id)
    {
        string path = Path.Combine(SavedRuns.Root, id, RetryFileName);
        try
        {
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                // Needs exactly two lines: digits only, with no sign or spaces, then a non-blank
                // level name. Anything else gives no retry.
                if (lines.Length == 2 &&
                    int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out int completed) &&
                    !string.IsNullOrWhiteSpace(lines[1])) return new Retry(completed, lines[1]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Plugin.Warn("Could not read the retry level: " + ex.Message);
        }
        return null;
    }

    // Loads the kept checkpoint and ends the wipe state.
    static bool RestoreLobbySave()
    {
        // A save that is not ready is loaded first. If loading fails, the wipe state stays.
        if (!SavedRuns.Ready && !SavedRuns.TryLoad(SavedRuns.Current, null, true)) return false;
        _wipedSave = null;
        return true;
    }

    static bool ShouldSeedHealth(LevelGenerator scene)
    {
        RunManager run = RunManager.instance;
        // Seeding needs the host, a saveable run, the setting turned on, and the generated level
        // to be the current retry level.
        if (!scene || !run || !SemiFunc.IsMasterClientOrSingleplayer() || !SavedRuns.CanSave ||
            !Plugin.Instance.OneHealthOnRetry.Value ||
            !IsRetryLevel(run) || scene.Level != run.levelCurrent || !IsRunLevel(run, scene.Level)) return false;

        // A new level generator starts a fresh set of seeded avatars.
        if (_spawnScene != scene) { _spawnScene = scene; SpawnedForRetry.Clear(); }
        return true;
    }

    static bool SeedHealth(PlayerAvatar avatar)
    {
        if (!avatar) return false;
        string id = SemiFunc.PlayerGetSteamID(avatar);
        // Add returns false for an avatar already seeded, so repeated calls change nothing.
        if (string.IsNullOrEmpty(id) || !SpawnedForRetry.Add(avatar)) return false;
        StatsManager.instance.SetPlayerHealth(id, 1, false);
        return true;
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    static class RecordFailure
    {
        // Records a team wipe before the level changes.
        static void Prefix(RunManager __instance, bool _levelFailed, bool ___restarting)
        {
            // Records a failed level change only when every player died on a run level, not when
            // the run is restarting.
            if (_levelFailed && !___restarting && AllDead(__instance) &&
                SavedRuns.CanSave && SemiFunc.IsMasterClientOrSingleplayer() &&
                IsRunLevel(__instance, __instance.levelCurrent) && Plugin.Instance.KeepSaveOnWipe.Value)
                MarkWipe(__instance);
        }
    }

    [HarmonyPatch(typeof(DataDirector), nameof(DataDirector.SaveDeleteCheck))]
    static class KeepCheckpoint
    {
        static bool Prefix(bool _leaveGame)
        {
            string save = SavedRuns.Current;
            // Clients, and runs without a save id, keep the game's behaviour.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || string.IsNullOrEmpty(save)) return true;
            // Returning false skips the game's delete check and keeps the file while a recreation
            // or a retained wipe uses this save.
            if (LobbyRecreation.KeepsSave(save) || RetainingWipe) return false;

            RunManager run = RunManager.instance;
            if (!run || !SavedRuns.CanSave || !Plugin.Instance.KeepSaveOnWipe.Value) return true;

            // A wipe found when leaving the game is recorded, and the save is kept.
            if (_leaveGame && AllDead(run) && IsRunLevel(run, run.levelCurrent))
            {
                MarkWipe(run);
                return false;
            }
            // Leaving on the retry level also keeps the save; otherwise the original check runs.
            return !_leaveGame || !IsRetryLevel(run);
        }
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileSave))]
    static class SkipFailedRunSave
    {
        /// <summary>
        /// Saving is skipped while a lobby recreation holds this save.
        /// </summary>
        static bool Prefix() =>
            !LobbyRecreation.KeepsSave(SavedRuns.Current) &&
            // While a wipe is being kept, the arena does not save.
            (!RetainingWipe || !SemiFunc.RunIsArena());
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileCreate))]
    static class ClearRetryForNewRun
    {
        static void Postfix()
        {
            // A new save file forgets the recorded retry and wipe.
            _checkedSave = null;
            _retry = null;
            _wipedSave = null;
        }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.SetRunLevel))]
    static class ChooseRetryMap
    {
        // Replays the level the team wiped on.
        static bool Prefix(RunManager __instance)
        {
            // In single player, reload the kept checkpoint when the arena is set up.
            if (RetainingWipe && !SemiFunc.IsMultiplayer() && SemiFunc.RunIsArena())
                SavedRuns.TryLoad(SavedRuns.Current, null, false);

            if (!IsRetryLevel(__instance)) return true;
            // The level is looked up by name in the run's list. If it is missing, the game picks a
            // level normally.
            Level level = __instance.levels.Find(candidate => candidate && candidate.name == _retry.LevelName);
            if (!level) return true;

            // Setting levelCurrent and skipping the original stops the game from choosing another
            // level.
            __instance.levelCurrent = level;
            return false;
        }
    }

    [HarmonyPatch(typeof(MenuPageLobby), "Start")]
    static class RestoreCheckpointInLobby
    {
        static void Postfix()
        {
            // Reloads the kept checkpoint when the lobby page opens and a save can be chosen.
            if (LobbyMenus.CanChooseSave && RetainingWipe) RestoreLobbySave();
        }
    }

    [HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonStart))]
    static class GuardStart
    {
        static bool Prefix()
        {
            // Start is blocked during a recreation, and it is blocked with a notice when the kept
            // checkpoint cannot be loaded.
            if (LobbyRecreation.Busy) return false;
            if (!RetainingWipe || RestoreLobbySave()) return true;
            Plugin.Notice("Checkpoint unavailable", "Choose a different save to start the run.");
            return false;
        }
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnLevelGenDone))]
    static class StoreFirstCheckpoint
    {
        // Writes a checkpoint when the save does not exist yet; existing saves are not overwritten.
        static void Prefix()
        {
            RunManager run = RunManager.instance;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsRunLevel(run, run.levelCurrent) || !SavedRuns.CanSave) return;
            // Reaching generation of a run level ends any retained wipe.
            _wipedSave = null;
            string id = SavedRuns.Current;
            // Only a save with no file yet is written, which gives a later wipe something to keep.
            if (string.IsNullOrEmpty(id) || SavedRuns.Exists(id) || !SavedRuns.Ready || !Plugin.Instance.KeepSaveOnWipe.Value) return;
            try { StatsManager.instance.SaveGame(id); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Plugin.Warn("Could not write the first checkpoint: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
    static class RetrySpawnHealth
    {
        static void Prefix(LevelGenerator __instance)
        {
            if (!ShouldSeedHealth(__instance)) return;
            bool changed = false;
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList()) changed |= SeedHealth(avatar);
            // Health changes are sent to clients once per spawn pass, and only if some avatar
            // changed.
            if (changed && SemiFunc.IsMultiplayer()) PunManager.instance.SyncAllDictionaries();
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "AddToStatsManagerForced")]
    static class RetryJoiningHealth
    {
        static void Postfix(PlayerAvatar __instance)
        {
            LevelGenerator scene = LevelGenerator.Instance;
            // Covers players added after the spawn pass of the same scene. _spawnScene must
            // already match, so nothing is seeded before PlayerSpawn has run.
            if (scene && _spawnScene == scene && ShouldSeedHealth(scene) && SeedHealth(__instance) && SemiFunc.IsMultiplayer())
                PunManager.instance.SyncAllDictionaries();
        }
    }
}
