/*
 * Holds one optional set of tuning values as an immutable record: callers fill any subset through
 * object initializers, and record value equality makes two sets equal when every member matches,
 * nulls included.
 */
namespace DaldaDor.Api;

/// <summary>
/// Every setting is nullable, so null marks a field as not set rather than as zero or false.
/// </summary>
public sealed record QuickOptimizerParameters
{
    /// <summary>
    /// Nothing in this type checks ranges or relations between values, so negative or zero numbers
    /// pass through unchanged.
    /// </summary>
    public int? Mtu { get; init; }
    public int? Mss { get; init; }
    public int? Rwin { get; init; }
    public int? Ttl { get; init; }
    public bool? EnablePmtuAutoDiscovery { get; init; }
    public bool? EnablePmtuBlackHoleDetect { get; init; }
    public bool? Tcp1323WindowScaling { get; init; }
    public bool? Tcp1323Timestamps { get; init; }
    public bool? SackEnabled { get; init; }
    public int? MaxDuplicateAcks { get; init; }
    public int? KeepAliveTimeMs { get; init; }
    public int? SessionKeepAliveMs { get; init; }

    /// <summary>
    /// Blank lines split the members into groups; adding a member needs only an init property,
    /// since no constructor lists them.
    /// </summary>
    public int? LocalPriority { get; init; }
    public int? HostsPriority { get; init; }
    public int? DnsPriority { get; init; }
    public int? NetbtPriority { get; init; }
    public int? DefaultTosValue { get; init; }
    public bool? DisableUserTosSetting { get; init; }
    public int? NonBestEffortLimit { get; init; }

    public int? MaxNegativeCacheTtl { get; init; }
    public int? NegativeSoaCacheTime { get; init; }
    public int? NetFailureCacheTime { get; init; }

    public int? BcastNameQueryCount { get; init; }
    public int? BcastQueryTimeoutMs { get; init; }
    public int? NetbiosCacheTimeoutMs { get; init; }

    public bool? LanBrowsingEnabled { get; init; }
    public int? LanRequestBufferSize { get; init; }
}
