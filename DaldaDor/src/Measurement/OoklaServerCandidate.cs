using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using DaldaDor.Api;

namespace DaldaDor.Measurement;

/// <summary>
/// A discovered Ookla server paired with the latency measured to it.
/// </summary>
public sealed record OoklaServerCandidate
{
    /// <summary>
    /// The server whose latency is recorded in PingMs.
    /// </summary>
    public required OoklaServer Server { get; init; }

    /// <summary>
    /// Latency in ms to <see cref="Server"/>, or <see langword="null"/> when none was measured.
    /// </summary>
    public double? PingMs { get; init; }
}
