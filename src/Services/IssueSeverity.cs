/*
 * Ranks issue severity in two levels, with Error numerically above Warning.
 */
namespace MidaLix.Services;

public enum IssueSeverity
{
    Warning = 0,
    Error = 1,
}
