namespace DaldaDor.Appliers;

/// <summary>
/// The closed map from mechanism id to mechanism; a setting absent from it is one this build does not apply.
/// </summary>
public static class MechanismRegistry
{
    /// <param name="adapters">Adapter catalog; the system's network catalog when null.</param>
    public static IReadOnlyDictionary<string, IMechanism> CreateDefault(IAdapterCatalog? adapters = null) =>
        Create(new ProcessCommandRunner(), new LocalMachineRegistry(), adapters);

    /// <param name="adapters">Injected preview catalog (e.g. a fixed adapter name).</param>
    public static IReadOnlyDictionary<string, IMechanism> CreateDryRun(IAdapterCatalog? adapters = null) =>
        Create(new DryRunCommandRunner(), new DryRunRegistry(), adapters);

    /// <summary>
    /// Both real and dry-run maps are built from this one list, so a preview covers exactly the
    /// mechanisms a real run would use.
    /// </summary>
    private static IReadOnlyDictionary<string, IMechanism> Create(
        ICommandRunner commandRunner, IWindowsRegistry registry, IAdapterCatalog? adapters)
    {
        // The same default as the public entry points, so a null catalog always means the system's
        // adapters, for both dry runs and real runs.
        adapters ??= new SystemAdapterCatalog();

        // Keyed by the mechanism id.
        return new IMechanism[]
        {
            new WindowsCleanupLegacyMechanism(registry),
            new WindowsNetTcpMechanism(commandRunner),
            new WindowsRegistryGamingMechanism(registry, adapters),
            new WindowsNetIpInterfaceMtuMechanism(commandRunner, adapters),
            WindowsRegistryValueSetMechanisms.TcpParameters(registry),
            new WindowsTcp1323Mechanism(registry),
            WindowsRegistryValueSetMechanisms.NameResolutionPriority(registry),
            WindowsRegistryValueSetMechanisms.NetbtParameters(registry),
            WindowsRegistryValueSetMechanisms.DnsCacheParameters(registry),
            WindowsRegistryValueSetMechanisms.Qos(registry),
            WindowsRegistryValueSetMechanisms.LanmanWorkstation(registry),
        }.ToDictionary(m => m.MechanismId);
    }
}
