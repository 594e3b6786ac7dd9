/*
 * Immutable record pairing an IP address string with a MAC string.
 */
namespace ZalmeVel.Service.Diag;

public sealed record ArpRow(string Ip, string Mac);
