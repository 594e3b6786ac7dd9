/*
 * Maps an analyzer's driver slug, or failing that its inbound protocol, to the driver instance
 * that parses its traffic. Several slugs share one driver instance, and both lookups ignore case.
 */
namespace ZalmeVel.Service.Drivers;

public sealed class DriverRegistry
{
    private readonly Dictionary<string, IDriver> _bySlug;
    private readonly Dictionary<string, IDriver> _byProtocol;

    public DriverRegistry(GenericAstmDriver generic, SysmexXnDriver sysmex, RocheCobasDriver roche,
        AbbottArchitectDriver abbott, MindrayBcDriver mindray, TosohG8Driver tosoh)
    {
        // Only the generic driver is reachable by protocol, keyed by its own Protocol value, so an
        // ASTM connection with an unknown slug falls back to it.
        _byProtocol = new Dictionary<string, IDriver>(StringComparer.OrdinalIgnoreCase)
        {
            [generic.Protocol] = generic,
        };
        _bySlug = new Dictionary<string, IDriver>(StringComparer.OrdinalIgnoreCase)
        {
            ["sysmex-xn-1000"]    = sysmex,
            ["sysmex-xn-550"]     = sysmex,
            ["sysmex-xs-800i"]    = sysmex,
            ["roche-cobas-c311"]  = roche,
            ["roche-cobas-c501"]  = roche,
            ["roche-cobas-e411"]  = roche,
            ["abbott-architect-i1000sr"] = abbott,
            ["abbott-architect-i2000sr"] = abbott,
            ["abbott-alinity-i"]         = abbott,
            ["mindray-bc-5380"]          = mindray,
            ["mindray-bs-240"]           = mindray,
            ["mindray-bs-2000m"]         = mindray,
            ["tosoh-g8"]          = tosoh,
            ["tosoh-g11"]         = tosoh,
        };
    }

    /// <summary>Resolve by analyzers.driver_id slug, falling back to inbound protocol.</summary>
    public IDriver Resolve(string? driverId, string protocol)
    {
        // A null or unregistered slug falls through to the protocol lookup; when neither matches,
        // the call throws rather than returning null.
        if (driverId != null && _bySlug.TryGetValue(driverId, out var d))
            return d;
        if (_byProtocol.TryGetValue(protocol, out var g))
            return g;
        throw new InvalidOperationException($"No driver registered for slug '{driverId}' or protocol '{protocol}'");
    }
}
