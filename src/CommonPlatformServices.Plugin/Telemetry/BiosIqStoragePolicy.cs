using System;
using System.IO;
namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public class BiosIqStoragePolicy
{

    public UInt32 TotalStorageBudgetDram    { get; set; }   // Indicates the storage budget in DRAM for IQ buffer and TelSys
    public UInt32 TotalStorageBudgetNvram   { get; set; }   // Indicates the storage budget in NVRAM for IQ buffer and TelSys
    public UInt32 TotalStorageBudgetHdd     { get; set; }   // Indicates the storage budget in HDD for IQ buffer and TelSys

    public BiosIqOffloadDestination OffloadDestination      { get; set; }   // If ThresholdAction is 0 then ignored, if 1 then designates storage location for offloading
    public byte     OffloadThreshold                        { get; set; }   // Percentage of DRAM BIOS IQ buffer space that must be filled before engaging off-loading
    public UInt32   OffloadTriggerPoint                     { get; set; }   // Trigger off-loading based on the time BIOS has been running rather than at a percentage of space used. I.e. set to 5 minutes.


    internal BiosIqStoragePolicy()
        : this( 0, 0, 0, BiosIqOffloadDestination.OffloadToNvram, 0, 0 ) { }

    internal BiosIqStoragePolicy( uint totalStorageBudgetDram, uint totalStorageBudgetNvram, uint totalStorageBudgetHdd,
        BiosIqOffloadDestination offloadDestination, byte offloadThreshold, uint offloadTriggerPoint )
    {
        this.TotalStorageBudgetDram = totalStorageBudgetDram;
        this.TotalStorageBudgetNvram = totalStorageBudgetNvram;
        this.TotalStorageBudgetHdd = totalStorageBudgetHdd;

        this.OffloadDestination = offloadDestination;
        this.OffloadThreshold = offloadThreshold;
        this.OffloadTriggerPoint = offloadTriggerPoint;
    }

    internal void SerializeInto( BinaryWriter bw )
    {
        bw.Write( this.TotalStorageBudgetDram );
        bw.Write( this.TotalStorageBudgetNvram );
        bw.Write( this.TotalStorageBudgetHdd );
        bw.Write( this.OffloadTriggerPoint );

        bw.Write( ( byte ) this.OffloadDestination );
        bw.Write( this.OffloadThreshold );
    }

    internal void SerializeOut( BinaryReader rw )
    {
        TotalStorageBudgetDram      =   rw.ReadUInt32( );
        TotalStorageBudgetNvram     =   rw.ReadUInt32( );
        TotalStorageBudgetHdd       =   rw.ReadUInt32( );
        OffloadTriggerPoint         =   rw.ReadUInt32( );

        OffloadDestination          =   ( BiosIqOffloadDestination ) rw.ReadByte( );
        OffloadThreshold            =   rw.ReadByte( );
    }
}
