/*
 * Immutable record for one local address: IP, prefix length, gateway, interface, MAC.
 */
namespace ZalmeVel.Service.Diag;

public sealed record LocalIp(string Ip, int Prefix, string Gateway, string Interface, string Mac);
