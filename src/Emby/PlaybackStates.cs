using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using IxviTix.Sync.Engine;

namespace IxviTix.Emby;

// Remembers which playback sessions are currently active, per user.
sealed class ActivePlays
{
    private readonly ConcurrentDictionary<(long User, string Session), byte> _plays = new();

    /// <summary>
    /// The byte value is unused; the dictionary serves as a concurrent set, and a repeat Seen is
    /// harmless.
    /// </summary>
    public void Seen(long user, string session) => _plays[(user, session)] = 0;

    public void Stopped(long user, string session) => _plays.TryRemove((user, session), out _);

    /// <summary>
    /// A snapshot list, so callers can iterate while events add or remove sessions.
    /// </summary>
    public IReadOnlyList<string> Of(long user) =>
        _plays.Keys.Where(k => k.User == user).Select(k => k.Session).ToList();
}

// Emby's progress event fires while playing and while paused; the engine wants
// Progress/Paused/Resumed distinguished, and Emby reports nothing about the transitions.
// Keys are compared ordinally.
sealed class PlaybackStates
{
    private readonly ConcurrentDictionary<string, bool> _paused = new(StringComparer.Ordinal);

    public PlaybackEventKind Start(string session)
    {
        _paused[session] = false;
        return PlaybackEventKind.Started;
    }

    public PlaybackEventKind Progress(string session, bool isPaused)
    {
        // An unknown session counts as not paused, so a first progress event while paused reports
        // Paused.
        var wasPaused = _paused.TryGetValue(session, out var p) && p;
        _paused[session] = isPaused;
        return isPaused && !wasPaused ? PlaybackEventKind.Paused
            : !isPaused && wasPaused ? PlaybackEventKind.Resumed
            : PlaybackEventKind.Progress;
    }

    public PlaybackEventKind Stop(string session)
    {
        // The entry is removed so ended sessions do not accumulate; a later progress for it starts
        // afresh.
        _paused.TryRemove(session, out _);
        return PlaybackEventKind.Stopped;
    }
}
