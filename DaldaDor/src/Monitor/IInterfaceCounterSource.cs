namespace DaldaDor.Monitor;

/// <summary>Reads the traffic counters of the network adapters.</summary>
public interface IInterfaceCounterSource
{
    /// <summary>
    /// Reads one snapshot of each adapter's counters per call.
    /// </summary>
    IReadOnlyList<AdapterCounters> Read();
}
