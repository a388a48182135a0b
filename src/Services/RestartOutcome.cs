/*
 * Names six restart attempt outcomes, with fixed values zero through five.
 */
namespace MidaLix.Services;

public enum RestartOutcome
{
    Skipped = 0,
    NoCommand = 1,
    Duplicate = 2,
    AckFailed = 3,
    Restarted = 4,
    Error = 5,
}
