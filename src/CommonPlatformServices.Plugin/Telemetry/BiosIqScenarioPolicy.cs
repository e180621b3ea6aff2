namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public class BiosIqScenarioPolicy
{

    // Generic flow control policy. Overrides None. Functions standalone or with a Buffer Budget override, but never with a PartitionView override
    public BiosIqPolicyMainControlKnob MainControl;

    // Determines if we override the default Namespace or Buffer Budget the scenario assigns.
    public BiosIqNamespaceId           NamespaceId;

    internal BiosIqScenarioPolicy()
        : this( BiosIqPolicyMainControlKnob.DisableLogging, BiosIqNamespaceId.NamespaceIdConfiguration ) { }

    internal BiosIqScenarioPolicy( BiosIqPolicyMainControlKnob mainControl, BiosIqNamespaceId namespaceId)
    {
        this.MainControl = mainControl;
        this.NamespaceId = namespaceId;
    }
}
