/*
 * Immutable record grouping four identity strings with value-based equality.
 */
namespace MidaLix.Services
{
    public sealed record RawMonitorIdentity(
        string Manufacturer,
        string ProductCode,
        string Serial,
        string InstanceName);
}
