/*
 * Watches the Artisync.lua file in each account's SavedVariables folder under a client's
 * WTF/Account directory, and raises Changed once a burst of writes has gone quiet. Start first
 * calls Stop, then creates one FileSystemWatcher for each account folder that has a SavedVariables
 * folder. Every Changed or Created event from these watchers goes to OnChanged. OnChanged replaces
 * a shared CancellationTokenSource under a lock, so only the last event in a burst lives through
 * its delay and fires Changed. RawEvent carries diagnostic text.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Artisync.Services;

/// <summary>
/// Surveille les fichiers Artisync.lua de tous les comptes WTF du client WoW
/// (Account/&lt;compte&gt;/SavedVariables/Artisync.lua). Un watcher par dossier de compte,
/// avec un debounce pour gerer les sauvegardes rafales.
/// </summary>
public sealed class SavedVarsWatcher : IDisposable
{
    public event Action? Changed;
    public event Action<string>? RawEvent;  // remonte tout event FS brut (pour diagnostic)
    private readonly System.Collections.Generic.List<FileSystemWatcher> _watchers = new();
    private CancellationTokenSource? _debounceCts;
    private readonly int _debounceMs;
    private readonly object _debounceLock = new();

    public SavedVarsWatcher(int debounceSeconds = 10)
    {
        // Values below 1 become 1 second, so 0 or -5 give 1000 ms, and the default 10 gives 10000
        // ms.
        _debounceMs = Math.Max(1, debounceSeconds) * 1000;
    }

    /// <summary>Demarre la surveillance pour tous les comptes du client donne.</summary>
    public void Start(string retailFolder)
    {
        Stop();
        var accountRoot = Path.Combine(retailFolder, "WTF", "Account");
        if (!Directory.Exists(accountRoot)) return;

        foreach (var accountDir in Directory.EnumerateDirectories(accountRoot))
        {
            var svDir = Path.Combine(accountDir, "SavedVariables");
            if (!Directory.Exists(svDir)) continue;

            var w = new FileSystemWatcher(svDir, "Artisync.lua")
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            w.Changed += OnChanged;
            w.Created += OnChanged;
            _watchers.Add(w);
            RawEvent?.Invoke($"Watching {svDir}");
        }
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        // Goes up two directory levels from the file path, so
        // .../Account/Foo/SavedVariables/Artisync.lua reports the account folder name Foo.
        RawEvent?.Invoke($"Modif detectee : {Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(e.FullPath)) ?? "")}");
        CancellationTokenSource cts;
        lock (_debounceLock)
        {
            // Cancelling the previous token makes its pending delay throw, which restarts the
            // countdown.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            cts = new CancellationTokenSource();
            _debounceCts = cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounceMs, cts.Token);
                // Changed is raised on a thread-pool thread, not on the thread that called Start.
                Changed?.Invoke();
            }
            catch (OperationCanceledException) { /* un nouveau save est arrive, on repousse */ }
        }, cts.Token);
    }

    public void Stop()
    {
        foreach (var w in _watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _watchers.Clear();

        lock (_debounceLock)
        {
            // Cancels any pending delay so that Changed does not fire after stopping.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    public void Dispose() => Stop();
}
