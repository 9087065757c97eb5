/*
 * Keeps file system watchers alive for the whole run and turns their created, changed, deleted and
 * renamed events into one plain callback. WatchTranslationChanges watches a whole folder tree, and
 * WatchFileChanges does the setup for a single path or pattern. RaiseChanged runs the callback and
 * logs any exception it throws, so the exception does not escape the watcher's event.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CorewoodFortified;

internal class FileWatcher
{
    /// <summary>
    /// Each watcher stays referenced through this static list; nothing ever removes or disposes
    /// one.
    /// </summary>
    private static readonly List<FileSystemWatcher> Watchers = new();

    public static void WatchFileChanges(string path, Action onChanged, bool includeSubdirectories = false)
    {
        var watcher = new FileSystemWatcher();

        var directory = Path.GetDirectoryName(path);
        var filter = Path.GetFileName(path);
        watcher.Path = directory;
        watcher.Filter = filter;
        watcher.IncludeSubdirectories = includeSubdirectories;

        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
        watcher.Changed += (_, _) => { RaiseChanged(onChanged); };
        watcher.Deleted += (_, _) => { RaiseChanged(onChanged); };
        watcher.Created += (_, _) => { RaiseChanged(onChanged); };
        watcher.Renamed += (_, _) => { RaiseChanged(onChanged); };
        watcher.EnableRaisingEvents = true;

        Watchers.Add(watcher);
    }

    public static void WatchTranslationChanges(string path, Action onChanged)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            WatchFileChanges(Path.Combine(path, "*.*"), onChanged, true);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError("There was an issue watching Translation files: " + e.Message);
        }
    }

    private static void RaiseChanged(Action onChanged)
    {
        try
        {
            onChanged?.Invoke();
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning($"[CorewoodFortified] Failed to reload changed file: {e.Message}");
        }
    }
}
