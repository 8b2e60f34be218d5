/*
 * Plays incoming call ring files through a single MediaPlayer shared by all calls. Start registers
 * a call in _ringing, whose last entry is the one heard. Stop, Retain and StopAll remove entries,
 * and when the audible call goes, PlayTopLocked starts the new top entry. All list and player
 * state changes happen under _lock, and methods ending in Locked expect the caller to hold it.
 * Each entry may carry a backup file, which is tried when the main one fails to start or fails
 * during playback. SystemRing finds the Windows looping call sound.
 */
using System.IO;
using Microsoft.Win32;
using Windows.Media.Playback;

namespace VelreVan.Ui.Ring;

using Garvora.Core.Support;

/// <summary>
/// Входящий звонок собственным файлом, с громкостью самого приложения.
/// Много звонков одновременно звучали бы поверх друг друга; здесь играет только самый поздний,
/// а когда он уходит, снова звучит предыдущий из ещё звонящих.
/// </summary>
internal sealed class RingTonePlayer
{
    public static RingTonePlayer Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Holds one entry per CallId, because Start removes any existing entry before adding. The
    /// order is the order in which calls started.
    /// </summary>
    private readonly List<(string CallId, string Path, string? BackupPath, double Volume)> _ringing = [];
    private MediaPlayer? _player;
    private string? _playingCall;
    private ICoreLog? _log;

    /// <summary>Чей файл звучит сейчас.</summary>
    public string? PlayingCall { get { lock (_lock) { return _playingCall; } } }

    /// <returns>Звучит ли теперь файл этого звонка.</returns>
    public bool Start(string callId, string? path, string? backup, double volume, ICoreLog? log)
    {
        _log = log;
        if (path is null || volume <= 0) { return false; }

        lock (_lock)
        {
            // Starting a call again moves it to the top. A backup equal to the main path is stored
            // as null so it is not tried twice, and volume is clamped, so 1.5 becomes 1.
            _ringing.RemoveAll(r => r.CallId == callId);
            _ringing.Add((callId, path, backup == path ? null : backup, Math.Clamp(volume, 0, 1)));
            PlayTopLocked();
            // Returns false if neither file could play, even though the entry stays in the list.
            return _playingCall == callId;
        }
    }

    public void Stop(string callId)
    {
        lock (_lock)
        {
            // An unknown id does nothing. Sound is interrupted only when the removed call was the
            // audible one.
            if (_ringing.RemoveAll(r => r.CallId == callId) == 0) { return; }
            if (_playingCall == callId) { PlayTopLocked(); }
        }
    }

    public void Retain(IReadOnlySet<string> ringingIds)
    {
        lock (_lock)
        {
            // The ids are copied with ToList first, because removing from _ringing while
            // enumerating it would throw.
            foreach (string id in _ringing.Where(r => !ringingIds.Contains(r.CallId)).Select(r => r.CallId).ToList()) { _ringing.RemoveAll(r => r.CallId == id); }

            string? playing = _playingCall;
            // If the top file fails as well, the player stays silent until the next Start or Stop.
            if (playing is not null && !ringingIds.Contains(playing)) { PlayTopLocked(); }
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

    /// <summary>Вызывается под блокировкой. Пустой список оставляет тишину.</summary>
    private void PlayTopLocked()
    {
        // The current player is always torn down first, even when the top entry has not changed,
        // so the top call restarts from the beginning.
        StopPlayerLocked();
        if (_ringing.Count == 0) { return; }

        (string CallId, string Path, string? BackupPath, double Volume) top = _ringing[_ringing.Count - 1];
        // The backup is tried only when the main file does not start.
        if (!TryPlayLocked(top.CallId, top.Path, top.Volume) && top.BackupPath is { } backup) { TryPlayLocked(top.CallId, backup, top.Volume); }
    }

    private bool TryPlayLocked(string callId, string path, double volume)
    {
        // A missing file returns false without logging, which leads straight to the backup.
        if (!File.Exists(path)) { return false; }

        try
        {
            MediaPlayer player = new()
            {
                // Звонок просит свой канал: ровнее, чем делить один с музыкой и голосом.
                AudioCategory = MediaPlayerAudioCategory.Alerts,
                IsLoopingEnabled = true,
                Volume = volume,
                AutoPlay = false,
            };
            // The handler keeps the call id and path so that a later failure can find that call's
            // backup.
            player.MediaFailed += (s, e) => OnFailed(s, callId, path, e.ErrorMessage);
            player.Source = Windows.Media.Core.MediaSource.CreateFromStorageFile(
                Windows.Storage.StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult());
            player.Play();

            _player = player;
            _playingCall = callId;
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.Warn("ring", $"звонок не заиграл ({Path.GetFileName(path)}): {ex.Message}");
            return false;
        }
    }

    /// <summary>Сбой воспроизведения во время игры: причина идёт в журнал, и если у этого звонка
    /// есть резервный вариант — звучит он.</summary>
    private void OnFailed(MediaPlayer? sender, string callId, string path, string why)
    {
        _log?.Warn("ring", $"звонок прервался ({Path.GetFileName(path)}): {why}");
        lock (_lock)
        {
            // Failures raised by a player that has already been replaced or stopped are ignored.
            if (!ReferenceEquals(sender, _player)) { return; }

            StopPlayerLocked();
            // If the call is no longer in the list, LastOrDefault gives a default tuple with a
            // null backup, so nothing plays.
            string? backup = _ringing.LastOrDefault(x => x.CallId == callId).BackupPath;
            if (backup is not null && backup != path) { TryPlayLocked(callId, backup, _ringing.LastOrDefault(x => x.CallId == callId).Volume); }
        }
    }

    private void StopPlayerLocked()
    {
        MediaPlayer? player = _player;
        _player = null;
        _playingCall = null;
        if (player is null) { return; }

        try
        {
            player.Pause();
            player.Source = null;
            player.Dispose();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log?.Warn("ring", $"остановка звонка: {ex.Message}"); }
    }

    /// <summary>Путь системной мелодии входящих звонков.</summary>
    public static string? SystemRing()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"AppEvents\Schemes\Apps\.Default\Notification.Looping.Call\.Current");
            // A blank value means the user chose silence, so it returns null and skips the
            // Ring01.wav fallback. A relative name is resolved under Windows\Media.
            if (key?.GetValue(null) is string v)
            {
                if (string.IsNullOrWhiteSpace(v)) { return null; }   //на этой машине настоящий «без звука», не сбой
                string path = Environment.ExpandEnvironmentVariables(v.Trim());
                if (!Path.IsPathRooted(path)) { path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", path); }
                if (File.Exists(path)) { return path; }
                //файл исчез: Ring01.wav — тот же звук из штатного набора и разумный ответ
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }

        // Used when the registry value is missing, the file is gone, or the registry read throws
        // one of the caught exceptions.
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "Ring01.wav");
        return File.Exists(fallback) ? fallback : null;
    }
}
