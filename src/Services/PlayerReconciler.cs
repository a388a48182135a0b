namespace MidaLix.Services;

/// <summary>A paired, detected screen that should have a player, at its virtual-screen bounds.</summary>
public sealed record DesiredScreen(string StableId, string ScreenCode, int Left, int Top, int Width, int Height);

/// <summary>What an open player shows and where it stands.</summary>
public sealed record OpenPlayerState(string? ScreenCode, int Left, int Top, int Width, int Height);

/// <summary>Players to open, StableIds to close and players to move, in the order a host runs them:
/// closes, then opens, then moves.</summary>
public sealed record ReconcileActions(
    IReadOnlyList<DesiredScreen> ToOpen,
    IReadOnlyList<string> ToClose,
    IReadOnlyList<DesiredScreen> ToMove);

/// <summary>What the hub must do to make its open player windows match the
/// desired set. Content changes on an unchanged screen are not in here: a screen window
/// owns its own playlist refresh and swaps items in place.</summary>
public static class PlayerReconciler
{
    /// <summary>
    /// Desired entries are matched to open windows by StableId only. A duplicate StableId in
    /// desired is listed once per entry, so it can be opened twice.
    /// </summary>
    public static ReconcileActions Reconcile(
        IReadOnlyList<DesiredScreen> desired,
        IReadOnlyDictionary<string, OpenPlayerState> open)
    {
        var toOpen = new List<DesiredScreen>();
        var toClose = new List<string>();
        var toMove = new List<DesiredScreen>();

        foreach (var want in desired)
        {
            if (!open.TryGetValue(want.StableId, out var have))
            {
                toOpen.Add(want);
            }
            else if (have.ScreenCode != want.ScreenCode)
            {
                // A changed screen code is handled as close then reopen of the same StableId, so a
                // host must run the closes before the opens or it closes the new window.
                toClose.Add(want.StableId);
                toOpen.Add(want);
            }
            else if (have.Left != want.Left || have.Top != want.Top ||
                     have.Width != want.Width || have.Height != want.Height)
            {
                toMove.Add(want);
            }
        }

        var wanted = new HashSet<string>(desired.Select(d => d.StableId));
        foreach (var stableId in open.Keys)
        {
            // The toClose check stops a StableId that was already closed for a code change from
            // being listed twice.
            if (!wanted.Contains(stableId) && !toClose.Contains(stableId))
            {
                toClose.Add(stableId);
            }
        }

        return new ReconcileActions(toOpen, toClose, toMove);
    }
}
