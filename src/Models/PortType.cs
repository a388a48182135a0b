/*
 * Enumerates port kinds with fixed integer values zero through three.
 */
namespace MidaLix.Models;

public enum PortType
{
    Hdmi = 0,
    DisplayPortExternal = 1,
    BuiltIn = 2,
    Unknown = 3,
}
