using System.IO;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

/// <summary>
/// The data structure related to controlling the logging policies about the BIOS IQ namespace
/// </summary>
public class BiosIqNamespacePolicy
{
    /// <summary>
    /// Whether to enable BIOS IQ logging
    /// </summary>
    public BiosIqPolicyMainControlKnob MainControl { get; set; }

    /// <summary>
    /// Configures BIOS IQ logging categories
    /// </summary>
    public BiosIqNamespaceCategoryKnob CategoryControl { get; set; }

    /// <summary>
    /// Configures BIOS IQ logging priorities
    /// </summary>
    public BiosIqNamespacePriorityKnob PriorityControl { get; set; }

    /// <summary>
    /// Configures BIOS IQ logging storage location
    /// </summary>
    public BiosIqNamespaceStorageDestinationKnob StorageDestination { get; set; }

    internal BiosIqNamespacePolicy()
        : this(
            BiosIqPolicyMainControlKnob.DisableLogging,
            BiosIqNamespaceCategoryKnob.LogAllCategories,
            BiosIqNamespacePriorityKnob.LogAllPriorities,
            BiosIqNamespaceStorageDestinationKnob.UseIqAgentStorageValue
        )
    {
    }

    internal BiosIqNamespacePolicy(
        BiosIqPolicyMainControlKnob mainControl,
        BiosIqNamespaceCategoryKnob categoryControl,
        BiosIqNamespacePriorityKnob priorityControl,
        BiosIqNamespaceStorageDestinationKnob storageDestination
    )
    {
        MainControl = mainControl;
        CategoryControl = categoryControl;
        PriorityControl = priorityControl;
        StorageDestination = storageDestination;
    }

    /// <summary>
    /// Serializes this entity class into the stream.
    /// </summary>
    internal void SerializeInto(BinaryWriter bw)
    {
        bw.Write((byte)MainControl);
        bw.Write((byte)CategoryControl);
        bw.Write((byte)PriorityControl);
        bw.Write((byte)StorageDestination);
    }

    /// <summary>
    /// Serializes data out of the stream.
    /// </summary>
    internal void SerializeOut(BinaryReader rw)
    {
        MainControl = (BiosIqPolicyMainControlKnob)rw.ReadByte();
        CategoryControl = (BiosIqNamespaceCategoryKnob)rw.ReadByte();
        PriorityControl = (BiosIqNamespacePriorityKnob)rw.ReadByte();
        StorageDestination = (BiosIqNamespaceStorageDestinationKnob)rw.ReadByte();
    }
}
