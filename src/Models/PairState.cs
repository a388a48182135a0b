/*
 * Enumerates pairing states with explicit integers: unpaired, pending, then paired.
 */
namespace MidaLix.Models;

public enum PairState
{
    Unpaired = 0,
    Pending = 1,
    Paired = 2,
}
