/*
 * Reloads a BepInEx ConfigFile when its file changes on disk. The watcher only sets a volatile
 * flag, and Poll, called from the game thread, clears it. Poll reloads only when the file exists
 * and its UTC write time differs from the last one seen, then raises Reloaded. If the directory
 * does not exist, no watcher is made and only explicit MarkChanged calls lead to reloads.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using SeldaTra.Content;
using UnityEngine;

namespace SeldaTra.Config;

internal sealed class ConfigFileReloader : IDisposable
{
    private readonly ConfigFile _file;
    private readonly Action<string> _logError;
    private readonly FileSystemWatcher _watcher;
    private DateTime _lastSeenWrite;

    // set by the OS watcher thread, consumed on the game thread: ConfigFile reloads are not thread-safe
    private volatile bool _changed;

    public event Action Reloaded;

    public ConfigFileReloader(ConfigFile file, Action<string> logError = null)
    {
        _file = file;
        _logError = logError ?? (message => Debug.LogError(message));
        _lastSeenWrite = WriteTime();

        string directory = Path.GetDirectoryName(file.ConfigFilePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;

        _watcher = new FileSystemWatcher(directory, Path.GetFileName(file.ConfigFilePath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime
        };
        _watcher.Changed += (_, __) => MarkChanged();
        _watcher.Created += (_, __) => MarkChanged();
        _watcher.Renamed += (_, __) => MarkChanged();
        _watcher.EnableRaisingEvents = true;
    }

    public void MarkChanged()
    {
        _changed = true;
    }

    public void Poll()
    {
        if (!_changed) return;
        // The flag is cleared before the checks, so an event arriving during the reload sets it
        // again for the next Poll.
        _changed = false;

        if (!File.Exists(_file.ConfigFilePath)) return;
        if (WriteTime() == _lastSeenWrite) return;

        bool saveOnConfigSet = _file.SaveOnConfigSet;
        // Save-on-set is off while Reload runs, so the values it sets are not written back to the
        // file, and finally restores the old setting even when Reload throws.
        _file.SaveOnConfigSet = false;
        try
        {
            _file.Reload();
        }
        catch (Exception e)
        {
            _logError($"[SeldaTra] {Path.GetFileName(_file.ConfigFilePath)} konnte nicht neu geladen werden: {e.Message}");
            // A failed reload keeps the old write time and raises no Reloaded, so the next change
            // event tries again.
            return;
        }
        finally
        {
            _file.SaveOnConfigSet = saveOnConfigSet;
        }

        _lastSeenWrite = WriteTime();
        Reloaded?.Invoke();
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }

    private DateTime WriteTime()
    {
        return File.Exists(_file.ConfigFilePath) ? File.GetLastWriteTimeUtc(_file.ConfigFilePath) : DateTime.MinValue;
    }
}
