using System;
using System.Collections.Generic;
using System.IO;

namespace QuaneLia;

/// <summary>The plugin's view of the game's saves: one folder per save id under Root.</summary>
internal static class SavedRuns
{
    // The save whose run data SavedRuns loaded or started, and that run data. The game replaces the
    // run data whenever another run begins, so a changed reference means the run is no longer this save's.
    private static string? _markedSave;
    private static object? _markedRun;

    internal static string Root => StatsManager.SavesFolder;

    internal static string Current => StatsManager.instance ? StatsManager.instance.saveFileCurrent : null;

    internal static bool Exists(string id) => !string.IsNullOrEmpty(id) && Directory.Exists(Path.Combine(Root, id));

    /// <summary>Only the master client or a single player saves.</summary>
    internal static bool CanSave => SemiFunc.IsMasterClientOrSingleplayer();

    internal static bool Ready =>
        _markedSave is not null && _markedSave == Current && ReferenceEquals(_markedRun, StatsManager.instance.playerHealth);

    internal static bool TryLoad(string id, List<string>? backups = null, bool keepMarkerCache = false)
    {
        if (!keepMarkerCache)
            _markedSave = null;
        if (string.IsNullOrEmpty(id) || !StatsManager.instance)
            return false;
        try
        {
            StatsManager.instance.LoadGame(id, backups);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Plugin.Warn($"Could not load save '{id}': {ex.Message}");
            return false;
        }
        Mark();
        return true;
    }

    internal static void StartNew(string? id = null)
    {
        StatsManager.instance.SaveFileCreate(id, false);
        Mark();
    }

    private static void Mark()
    {
        _markedSave = Current;
        _markedRun = StatsManager.instance.playerHealth;
    }
}
