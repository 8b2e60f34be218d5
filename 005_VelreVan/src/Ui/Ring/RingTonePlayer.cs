/*
 * Plays one looping alert sound for incoming calls through a single shared instance. Each ringing
 * call is kept in a list with its file, an optional backup file and a clamped volume, and the most
 * recently added call is the one heard. Every public mutator runs under one lock, and most of them
 * restart playback from the top of that list, so removing the audible call hands the sound to the
 * next newest. If the main file fails to start or later raises MediaFailed, the backup file is
 * tried. SystemRing picks a default tone from the user's sound scheme or from the Windows Media
 * folder.
 */
using Garvora.Core.Support;

using Microsoft.Win32;

using System.IO;
using System.Security;

using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;

namespace VelreVan.Ui.Ring;

internal sealed class RingTonePlayer
{
    public static RingTonePlayer Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Ordered by arrival, and the last entry is the one played. Backup is stored as null when it
    /// equals the main file, so the same file is never retried as its own backup.
    /// </summary>
    private readonly List<(string Id, string File, string? Backup, double Volume)> _ringing = new();
    private MediaPlayer? _player;
    private string? _playingCall;
    private ICoreLog? _log;

    public string? PlayingCall { get { lock (_lock) { return _playingCall; } } }

    public bool Start(string callId, string path, string? backup, double volume, ICoreLog log)
    {
        // The log is stored before any check, so even a rejected call replaces the logger used by
        // later warnings and failure callbacks.
        _log = log;
        if (path == null || volume <= 0) return false;
        lock (_lock)
        {
            // Removing first keeps one entry per call id and moves a restarted call to the top;
            // for example, starting A, then B, then A again leaves A audible.
            _ringing.RemoveAll(r => r.Id == callId);
            _ringing.Add((callId, path, backup == path ? null : backup, Math.Clamp(volume, 0, 1)));
            PlayTopLocked();
            // False when neither file could be started, even though the entry stays in the list.
            return _playingCall == callId;
        }
    }

    public void Stop(string callId)
    {
        lock (_lock)
        {
            // Unknown ids change nothing, and stopping a call that is not audible leaves the
            // current sound playing without a restart.
            if (_ringing.RemoveAll(r => r.Id == callId) == 0) return;
            if (_playingCall == callId) PlayTopLocked();
        }
    }

    public void Retain(IReadOnlySet<string> ringingIds)
    {
        lock (_lock)
        {
            // Ids are copied into a list first so that removal does not modify the list while it
            // is being enumerated.
            foreach (var gone in _ringing.Where(r => !ringingIds.Contains(r.Id)).Select(r => r.Id).ToList())
                _ringing.RemoveAll(r => r.Id == gone);
            if (_playingCall != null && !ringingIds.Contains(_playingCall)) PlayTopLocked();
        }
    }

    public void StopAll()
    {
        lock (_lock)
        {
            _ringing.Clear();
            PlayTopLocked();
        }
    }

    private void PlayTopLocked()
    {
        StopPlayerLocked();
        if (_ringing.Count == 0) return;
        // Only the newest entry is tried; if both of its files fail, nothing plays, and older
        // calls are not tried.
        var (id, file, backup, volume) = _ringing[^1];
        if (TryPlayLocked(id, file, volume)) return;
        if (backup != null) TryPlayLocked(id, backup, volume);
    }

    private bool TryPlayLocked(string callId, string path, double volume)
    {
        if (!File.Exists(path)) return false;
        try
        {
            var player = new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.Alerts,
                IsLoopingEnabled = true,
                Volume = volume,
                AutoPlay = false,
            };
            // The handler captures this call and path so that OnFailed can retry the backup and
            // ignore players that are no longer current.
            player.MediaFailed += (s, e) => OnFailed(s, callId, path, e.ErrorMessage);
            // Waits on the async file lookup while the lock is held.
            var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            player.Source = MediaSource.CreateFromStorageFile(file);
            player.Play();
            _player = player;
            _playingCall = callId;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Warn("ring", "звонок не заиграл (" + Path.GetFileName(path) + "): " + ex.Message);
            return false;
        }
    }

    private void OnFailed(MediaPlayer? sender, string callId, string path, string why)
    {
        _log?.Warn("ring", "звонок прервался (" + Path.GetFileName(path) + "): " + why);
        lock (_lock)
        {
            // MediaFailed can arrive after the player has been replaced, so events from a stale
            // player are dropped.
            if (!ReferenceEquals(sender, _player)) return;
            StopPlayerLocked();
            // If the call is no longer in the list, the default tuple gives a null backup and
            // nothing is retried; comparing against path stops a failing backup from retrying
            // itself.
            var (_, _, backup, volume) = _ringing.LastOrDefault(x => x.Id == callId);
            if (backup != null && backup != path) TryPlayLocked(callId, backup, volume);
        }
    }

    private void StopPlayerLocked()
    {
        var player = _player;
        _player = null;
        _playingCall = null;
        if (player == null) return;
        // Fields are cleared before teardown, so a failure here is only logged.
        try { player.Pause(); player.Source = null; player.Dispose(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Warn("ring", "остановка звонка: " + ex.Message);
        }
    }

    public static string? SystemRing()
    {
        try
        {
            using var scheme = Registry.CurrentUser.OpenSubKey("AppEvents\\Schemes\\Apps\\.Default\\Notification.Looping.Call\\.Current");
            if (scheme?.GetValue(null) is string theme)
            {
                if (string.IsNullOrWhiteSpace(theme)) return null;
                var file = Environment.ExpandEnvironmentVariables(theme.Trim());
                // A relative name is resolved under the Windows Media folder.
                if (!Path.IsPathRooted(file)) file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", file);
                if (File.Exists(file)) return file;
            }
        }
        catch (Exception ex) when (ex is SecurityException or IOException or UnauthorizedAccessException) { }
        // Any missing or unreadable scheme entry falls back to this tone, and null means that no
        // file was found.
        var windows = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Ring01.wav");
        return File.Exists(windows) ? windows : null;
    }
}
