/*
 * Pairs a publish request either with its domain assignment or with a chosen zone, hostname label
 * and full hostname.
 */
namespace LorneRa.Hosting.Models.CustomDomains;

public sealed record CustomDomainSessionEntry(
    CustomDomainPublishRequest Request,
    CustomDomainAssignment Assignment);

public sealed record CustomDomainPublishSelection(
    CustomDomainPublishRequest Request,
    CustomDomainZone Zone,
    string HostnameLabel,
    string FullHostname);
