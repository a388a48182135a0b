using System;
using System.Collections.Generic;
using System.Linq;

namespace MidaLix.Services
{
    /// <summary>
    /// A standing problem with the Hub or the PC it runs on. Distinct from an Issue, which is
    /// an event log entry; a SystemIssue describes a current state.
    /// </summary>
    /// <param name="Key">
    /// Stable per-kind identifier, used as the key under which the problem is recorded and
    /// resolved.
    /// </param>
    public sealed record SystemIssue(
        string Key,
        IssueSeverity Severity,
        string Title,
        string Detail,
        DateTime Since);

    /// <summary>
    /// The Hub's set of standing problems. A thread reports one as it observes it and resolves
    /// it when it clears — <see cref="Report"/> and <see cref="Resolve"/> are idempotent, so
    /// the monitor loops that call them each tick need no "was it already on" tracking of their
    /// own. Fires <see cref="Changed"/> only on a real change (a new state, different text, or
    /// a resolution).
    /// </summary>
    public static class SystemIssues
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SystemIssue> _active = new Dictionary<string, SystemIssue>();

        /// <summary>
        /// Raised when a problem appears, clears, or changes what it says. Subscribers marshal
        /// to the UI thread themselves — this fires wherever the monitor that noticed it runs.
        /// </summary>
        public static event Action? Changed;

        /// <summary>
        /// The problems currently standing, most severe first, then longest-standing first
        /// within a severity.
        /// </summary>
        public static IReadOnlyList<SystemIssue> Active
        {
            get
            {
                // A snapshot list is returned so callers can enumerate it while other threads keep
                // reporting and resolving.
                lock (Gate)
                    return _active.Values
                        .OrderByDescending(i => i.Severity)
                        .ThenBy(i => i.Since)
                        .ToList();
            }
        }

        /// <summary>True if a problem with this key is standing right now.</summary>
        public static bool IsActive(string key)
        {
            lock (Gate)
                return _active.ContainsKey(key);
        }

        /// <summary>
        /// Records (or refreshes) a problem. No-op when the same severity/title/detail are
        /// already standing — it retains its original <see cref="SystemIssue.Since"/> — and
        /// fires <see cref="Changed"/> only when something differs from what was already
        /// recorded (a new problem, changed wording, or a severity change), so it's safe to call
        /// repeatedly from a monitor's own loop.
        /// </summary>
        public static void Report(string key, IssueSeverity severity, string title, string detail)
        {
            // Failures inside logging or reporting are swallowed so a monitor loop calling this
            // each tick never dies on it.
            try
            {
                bool changed;
                lock (Gate)
                {
                    bool existed = _active.TryGetValue(key, out var prior);
                    // Severity, title and detail are compared by value; any difference replaces
                    // the record, so a reworded or re-graded problem fires Changed once.
                    changed = !existed
                        || prior.Severity != severity
                        || prior.Title != title
                        || prior.Detail != detail;
                    if (changed)
                        _active[key] = new SystemIssue(key, severity, title, detail,
                            existed ? prior.Since : DateTime.Now);
                }

                // Logging and raising happen outside the lock so a subscriber that reads Active or
                // calls Report again cannot deadlock on Gate.
                if (!changed) return;
                AppLog.Write("Issue", $"[{severity}] {key}: {title} {detail}".TrimEnd());
                RaiseChanged();
            }
            catch { }
        }

        /// <summary>Clears a problem. No-op if it wasn't standing.</summary>
        public static void Resolve(string key)
        {
            try
            {
                bool removed;
                lock (Gate)
                    removed = _active.Remove(key);

                if (!removed) return;
                AppLog.Write("Issue", "RESOLVED " + key);
                RaiseChanged();
            }
            catch { }
        }

        /// <summary>
        /// Clears every standing problem whose key starts with <paramref name="prefix"/> — for a
        /// whole family of keys that doesn't know its own members in advance.
        /// </summary>
        public static void ResolveAll(string prefix)
        {
            try
            {
                string[] keys;
                // Keys are copied under the lock and resolved one at a time afterwards; removing
                // while enumerating the live dictionary would throw.
                lock (Gate)
                    keys = _active.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                // Each Resolve takes the lock itself, logs and fires Changed once per removed key,
                // so one call can raise several events.
                foreach (var k in keys)
                    Resolve(k);
            }
            catch { }
        }

        private static void RaiseChanged()
        {
            // A throwing subscriber is swallowed so the monitor thread that reported the problem
            // keeps running.
            try { Changed?.Invoke(); }
            catch { }
        }
    }
}
