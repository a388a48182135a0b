using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MidaLix.Services
{
    /// <summary>
    /// Bookkeeping for the remote-restart command, shared by every caller in
    /// this process and keyed by pairing code so the guards hold per screen.
    ///
    /// <see cref="InFlight"/> makes the check→ack→restart sequence mutually
    /// exclusive per screen: the first caller takes the slot, later callers return
    /// immediately. Without it two concurrent checks could each read the same
    /// command id before either acknowledged it, and BOTH would request a restart.
    /// </summary>
    public sealed class RemoteRestartState
    {
        /// <summary>Highest command id this app run has already restarted for.</summary>
        public long LastHandledId = 0;

        /// <summary>Last check time per pairing code, for the 25s throttle.</summary>
        internal readonly ConcurrentDictionary<string, DateTime> LastCheckUtc = new();

        /// <summary>Pairing codes with a check→ack→restart already in progress.</summary>
        internal readonly ConcurrentDictionary<string, byte> InFlight = new();
    }

    /// <summary>
    /// Remote restart: asks the server whether this screen has a pending restart
    /// command, acknowledges it, and only then restarts the app.
    /// </summary>
    public static class RemoteRestartService
    {
        /// <summary>No check is made until the app has been running this long.</summary>
        public static readonly TimeSpan StartupQuietPeriod = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Minimum gap between two checks for the same pairing code; calls inside it return
        /// Skipped.
        /// </summary>
        public static readonly TimeSpan MinCheckInterval = TimeSpan.FromSeconds(25);

        /// <summary>Process-wide restart bookkeeping, keyed per screen.</summary>
        private static readonly RemoteRestartState _state = new();

        /// <summary>
        /// Read once when the class is first used; if the start time cannot be read, the quiet
        /// period is counted from that moment.
        /// </summary>
        private static readonly DateTime _appStartUtc = ReadProcessStartUtc();

        /// <summary>Process start time in UTC, or now when it cannot be read.</summary>
        private static DateTime ReadProcessStartUtc()
        {
            try
            {
                return Process.GetCurrentProcess().StartTime.ToUniversalTime();
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Ask the server whether this screen has a pending restart and, if so, obey it.
        /// Never throws — a failure simply leaves the app running.
        ///
        /// The logic lives in <see cref="HandleAsync"/>, which takes the side
        /// effects as delegates so it can be exercised without a network or a
        /// real restart.
        /// </summary>
        public static Task CheckAsync(ApiClient api, string pairingCode)
            => HandleAsync(
                _state,
                pairingCode,
                check:   () => api.CheckRestartAsync(pairingCode),
                ack:     id => api.AckRestartAsync(pairingCode, id),
                restart: () => Task.Run(() => MemoryWatchdog.RestartForRemoteCommand()),
                nowUtc:     DateTime.UtcNow,
                appStartUtc: _appStartUtc);

        /// <summary>
        /// The restart policy, with its side effects passed in. Returns the outcome
        /// reached.
        ///
        /// Guards, in order: a blank pairing code, the startup quiet period, one
        /// check at a time per screen, and at most one check per
        /// <see cref="MinCheckInterval"/> per screen. A command already handled by
        /// this process is ignored, and a command whose acknowledgement is not
        /// confirmed never restarts the app.
        /// </summary>
        /// <param name="state">Throttle bookkeeping, last handled command id, in-flight slots.</param>
        /// <param name="pairingCode">The screen being checked.</param>
        /// <param name="check">Returns the pending command id, or null.</param>
        /// <param name="ack">True only if the server recorded this command id.</param>
        /// <param name="restart">The actual restart.</param>
        /// <param name="nowUtc">Current time.</param>
        /// <param name="appStartUtc">When the app started.</param>
        public static async Task<RestartOutcome> HandleAsync(
            RemoteRestartState state,
            string pairingCode,
            Func<Task<long?>> check,
            Func<long, Task<bool>> ack,
            Func<Task> restart,
            DateTime nowUtc,
            DateTime appStartUtc)
        {
            bool began = false;
            try
            {
                // Checked before the in-flight slot is taken, so a blank code never enters the
                // dictionaries.
                if (string.IsNullOrWhiteSpace(pairingCode)) return RestartOutcome.Skipped;
                if (nowUtc - appStartUtc < StartupQuietPeriod) return RestartOutcome.Skipped;
                // The slot must be taken before the throttle is read and written, so only one
                // caller per screen updates LastCheckUtc at a time.
                if (!state.InFlight.TryAdd(pairingCode, 0)) return RestartOutcome.Skipped;
                // Set right after TryAdd succeeds, so the finally block frees only a slot this
                // call took.
                began = true;

                if (state.LastCheckUtc.TryGetValue(pairingCode, out var last) && nowUtc - last < MinCheckInterval)
                    return RestartOutcome.Skipped;
                // Stamped before the network call, so a failed or slow check still counts against
                // the 25 s throttle.
                state.LastCheckUtc[pairingCode] = nowUtc;

                long? id = await check();
                if (!id.HasValue) return RestartOutcome.NoCommand;

                // Only the most recent handled id is kept, and it is shared by all screens; an id
                // equal to it is ignored.
                if (id.Value == Interlocked.Read(ref state.LastHandledId))
                {
                    AppLog.Write("RemoteRestart", $"Ignoring restart command {id.Value} for screen {pairingCode}: already handled by this process.");
                    return RestartOutcome.Duplicate;
                }

                AppLog.Write("RemoteRestart", $"Restart command {id.Value} received for screen {pairingCode}; acknowledging before restarting.");
                // The restart happens only after the server confirms the ack; an unconfirmed ack
                // leaves the command pending for a later check.
                if (!await ack(id.Value))
                {
                    AppLog.Write("RemoteRestart", $"Acknowledgement of command {id.Value} was not confirmed; NOT restarting. Will retry on a later check.");
                    return RestartOutcome.AckFailed;
                }

                // Recorded before restarting, so a second delivery of the same id during shutdown
                // is treated as a duplicate.
                Interlocked.Exchange(ref state.LastHandledId, id.Value);
                AppLog.Write("RemoteRestart", $"Command {id.Value} acknowledged. Restarting the app now.");
                await restart();
                return RestartOutcome.Restarted;
            }
            catch (Exception ex)
            {
                // Network failures and timeouts are expected and not logged.
                if (!(ex is HttpRequestException || ex is OperationCanceledException))
                    AppLog.Write("RemoteRestart", "Restart check failed for screen " + pairingCode + ": " + ex.Message);
                // Any exception from check, ack or restart, including an error thrown after
                // LastHandledId was set, ends with Error.
                return RestartOutcome.Error;
            }
            finally
            {
                // The null test covers a null code that got past the blank check only through a
                // caller bug; TryRemove would throw on a null key.
                if (began && pairingCode != null)
                    state.InFlight.TryRemove(pairingCode, out _);
            }
        }

        /// <summary>
        /// Parse the check response. Returns the pending command id when a restart
        /// is pending for this screen, otherwise null.
        /// </summary>
        public static long? ParseCheckResponse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A non-object root such as an array or a number means no command; JSON that cannot be
            // parsed throws and is not caught here.
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Only a JSON true counts; "true" as a string or 1 is treated as no restart.
            if (!root.TryGetProperty("restart", out var restart) ||
                restart.ValueKind != JsonValueKind.True)
                return null;

            if (!root.TryGetProperty("command_id", out var idEl)) return null;

            // The id may arrive as a number or a numeric string; anything else, or a value out of
            // range, becomes 0.
            long id = idEl.ValueKind switch
            {
                JsonValueKind.Number => idEl.TryGetInt64(out var n) ? n : 0,
                JsonValueKind.String => long.TryParse(idEl.GetString(), out var n) ? n : 0,
                _                    => 0,
            };
            // Zero and negative ids are never returned, so 0 cannot be confused with a real
            // command.
            return id > 0 ? id : null;
        }

        /// <summary>
        /// The ack response carries "ok": true only when the server recorded
        /// THIS command id.
        /// </summary>
        public static bool ParseAckResponse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Anything other than an object with "ok": true, including "ok": "true", counts as not
            // confirmed.
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
    }
}
