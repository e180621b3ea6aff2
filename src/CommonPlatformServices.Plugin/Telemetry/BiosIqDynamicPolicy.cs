/*
 * Reads a binary policy block from the BIOS IQ WMI class, parses it into storage, per-namespace
 * and per-scenario settings, and can write the edited values back through the same class.
 * PopulateBiosIqDynamicPolicy must run first: it records the version, the total size and any
 * trailing bytes, which SetBiosIqDynamicPolicy and ConstructPolicyBuffer rely on to rebuild a
 * buffer of the same size and layout. Reading and writing walk the fields in the same order, so
 * any layout change has to be made in both places and in the nested SerializeInto/SerializeOut
 * methods. Both WMI paths share one lock, and both log failures and rethrow them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Common.Utilities.Logging;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public class BiosIqDynamicPolicy
{
    private const string BiosIqNamespace            =   @"root\dcim\sysman\iq";
    private const string BiqLogClassPath            =   "BIQLOG";

    public BiosIqStoragePolicy              StoragePolicy { get; set; }             =       new( );                     // The core Storage policy

    public BiosIqNamespacePolicy            NamespaceConfiguration { get; set; }    =       new( );                     // The buffer budget and the flow control policy for the Configuration namespace
    public BiosIqNamespacePolicy            NamespacePerformance { get; set; }      =       new( );                     // The buffer budget and the flow control policy for the Performance namespace
    public BiosIqNamespacePolicy            NamespaceSecurity { get; set; }         =       new( );                     // The buffer budget and the flow control policy for the Security namespace
    public BiosIqNamespacePolicy            NamespaceUpdateAndRecovery { get; set; }=       new( );                     // The buffer budget and the flow control policy for the UpdateAndRecovery namespace
    public BiosIqNamespacePolicy            NamespaceDiagnostics { get; set; }      =       new( );                     // The buffer budget and the flow control policy for the Diagnostics namespace

    /// <summary>
    /// The constructor adds one entry per Scenario value, and both the read and the write loop walk
    /// Values, so each entry owns a two-byte slot in the blob.
    /// </summary>
    public Dictionary<Scenario, BiosIqScenarioPolicy>   Scenarios { get; set; }     =       new( );                     // Separate namespace overrides and main switches for each scenario

    private uint                            _iqBasePolicyVersion;
    public uint                             iqBasePolicyVersion     { get => _iqBasePolicyVersion; }                    // The policy structure version

    private uint                            _policySize;                                                                // The size of the policy structure
    /// <summary>
    /// Holds the blob exactly as GetBiosIqPolicy returned it; parsing reads from this array.
    /// </summary>
    private byte[]                          _rawBiosIqPolicyData    = null!;                                            // The runtime policy the CPUID returned.

    private readonly object                 _wmiLock            =       new( );                                         // Lock to control locking of the WMI calls.
    /// <summary>
    /// Stays null until a populate call; afterwards it holds the unparsed trailing bytes, or a
    /// single null element when there were none.
    /// </summary>
    private System.Nullable<byte>[]         _extraPolicyData    =       null!;                                          // Handle the case where there may be extra stuff.

    private readonly IDtpLog?               _log;

    public BiosIqDynamicPolicy( IDtpLog log )
    {
        _log = log;

        // Zero version and size make SetBiosIqDynamicPolicy refuse to run until a populate call
        // has filled them in.
        _policySize = ( 0 );
        _iqBasePolicyVersion = 0;

        // Each scenario starts as DisableLogging with NamespaceIdConfiguration, the defaults of
        // the parameterless BiosIqScenarioPolicy constructor.
        Enum.GetValues<Scenario>( ).ForEach( s => this.Scenarios.Add( s, new( ) ) );
    }

    #region Internal_Methods
    private void HexDumpBuffer( byte[] buffer, uint bufferSize, string message )
    { }

    /// <summary>
    /// When systemIsLittleEndian is false the value comes back unchanged; otherwise its bytes are
    /// reversed, e.g. 0x11223344 becomes 0x44332211.
    /// </summary>
    private uint FlipEndian32( uint inDWord, bool systemIsLittleEndian )
    {
        if ( !systemIsLittleEndian )
            return inDWord;

        // Flip the endianness of the 32-bit unsigned integer
        byte[] bytes = BitConverter.GetBytes( inDWord );
        Array.Reverse( bytes );
        return BitConverter.ToUInt32( bytes, 0 );
    }

    private byte[] ConstructPolicyBuffer( )
    {
        // The size comes from the last populate call, and a MemoryStream over a fixed array cannot
        // grow, so writing past _policySize throws, while writing less leaves zero bytes at the
        // end.
        byte[] bufferToWrite = new byte[ _policySize ];

        using BinaryWriter bw = new BinaryWriter( new MemoryStream( bufferToWrite ) );

        // These two zero bytes fill the reserved gap after the storage policy, matching the two
        // bytes skipped when reading.
        UInt16 reserved = 0;

        // Our marshaling will come in reverse order byte-wise.
        // This assumes policy will be sent to a machine of same endianness as this one.

        // Serialize the various stuff into the buffer.
        bw.Write( iqBasePolicyVersion );
        
        // The storage policy writes 18 bytes: four UInt32 values (DRAM, NVRAM, HDD budgets, then
        // the trigger point) followed by the destination and threshold bytes.
        StoragePolicy.SerializeInto( bw );
        bw.Write( reserved );

        NamespaceConfiguration.SerializeInto( bw );
        NamespacePerformance.SerializeInto( bw );
        NamespaceSecurity.SerializeInto( bw );
        NamespaceUpdateAndRecovery.SerializeInto( bw );
        NamespaceDiagnostics.SerializeInto( bw );

        // Each scenario writes MainControl and then NamespaceId as one byte each, so N scenarios
        // take 2N bytes.
        foreach ( BiosIqScenarioPolicy policy in this.Scenarios.Values )
        {
            bw.Write( ( byte ) policy.MainControl );
            bw.Write( ( byte ) policy.NamespaceId );
        }

        // A null first element is the marker for no trailing data; otherwise every captured
        // trailing byte is written back unchanged, so the rebuilt buffer keeps the length of the
        // one that was read.
        if ( _extraPolicyData[ 0 ] != null ) // cheesy - because there are no values[0]'s
        {
            var n = _extraPolicyData.Length;
            for ( uint i = 0; i < n; i++ )
                bw.Write( _extraPolicyData[ i ]!.Value );
        }

        return bufferToWrite;
     }
    #endregion


    #region Public_Methods
    public void SetBiosIqDynamicPolicy( )
    {
        // The uint size cannot be negative, so this refuses only a zero version or a zero size,
        // the state before any populate call.
        if ( ( iqBasePolicyVersion == 0 || _policySize <= 0 ) )
        {
            throw new DtpException( "SetBiosIqDynamicPolicy: Policy Information Not available. Please call GetBiosIqDynamicPolicy before calling SetBiosIqDynamicPolicy" );
        }
        lock ( _wmiLock )
        {
            try
            {
                var ourNamespace = new ManagementScope( BiosIqNamespace );

                SelectQuery   mgmtQuery   = new ( $"SELECT * FROM {BiqLogClassPath}" );
                using ManagementObjectSearcher searcher = new ( ourNamespace, mgmtQuery ); // searcher's return results MUST be disposed manually
                
                using ManagementObjectCollection searchResults = searcher.Get();
                // First throws when the query returns no instance; only the first instance
                // returned is used.
                using var biosIqManagementObject = searchResults.OfType<ManagementObject>().ToList().First();

                var policyBufferToWrite = ConstructPolicyBuffer( );
                this.HexDumpBuffer( policyBufferToWrite, this._policySize, "SetPolicy" );


                using ManagementBaseObject methodParameters =   biosIqManagementObject.GetMethodParameters( "SetBiosIqPolicy" );
                // The size sent is the one read earlier, not a length taken from the new buffer.
                methodParameters[ "PolicySize" ]      =   _policySize;
                methodParameters[ "BiosIqPolicy" ]    =   policyBufferToWrite;

                using ManagementBaseObject methodResult     =   biosIqManagementObject.InvokeMethod( "SetBiosIqPolicy", methodParameters, null );

                // Any nonzero Status counts as failure; the cast expects the value to come back
                // boxed as an int.
                if ( ( int ) methodResult[ "Status" ] != 0 )
                {
                    throw new DtpException( "SetBiosIqDynamicPolicy: WMI method \"SetBiosIqDynamicPolicy\" Failed" );
                }
            }
            catch ( Exception wmiException )
            {
                // This also catches the DtpException thrown just above, so every failure is logged
                // once and then rethrown with its original stack.
                _log?.Error( "Failure during BiosIqDynamicPolicy." ).Debug( wmiException );
                throw;
            }
        }
    }

    public void PopulateBiosIqDynamicPolicy( )
    {
        lock ( _wmiLock )
        {
            try
            {
                var ourNamespace = new ManagementScope( BiosIqNamespace );

                SelectQuery   mgmtQuery   = new ( $"SELECT * FROM {BiqLogClassPath}" );
                using ManagementObjectSearcher searcher = new ( ourNamespace, mgmtQuery ); // searcher's return results MUST be disposed manually
                
                using ManagementObjectCollection searchResults = searcher.Get();
                using var biosIqManagementObject = searchResults.OfType<ManagementObject>().ToList().First();

                using ManagementBaseObject inParams = biosIqManagementObject.GetMethodParameters( "GetBiosIqPolicy" );

                using ManagementBaseObject result = biosIqManagementObject.InvokeMethod( "GetBiosIqPolicy", inParams, null );


                if ( ( int ) result[ "Status" ] != 0 )
                {
                    throw new DtpException( "PopulateBiosIqDynamicPolicy: GetBiosIqPolicy WMI call has returned but has failed." );
                }

                // Size and data are stored before parsing starts, so a parse failure later still
                // leaves these two fields updated.
                _policySize = ( UInt32 ) result[ "PolicySize" ];
                _rawBiosIqPolicyData = ( byte[] ) result[ "BiosIqPolicy" ];
                
                HexDumpBuffer(_rawBiosIqPolicyData, this._policySize, "GetPolicy");

                using BinaryReader br = new BinaryReader( new MemoryStream( this._rawBiosIqPolicyData ) );

                // Remembering the start lets the code count exactly how many bytes the structured
                // fields used.
                long startOfReadPosition        =       br.BaseStream.Position;

                _iqBasePolicyVersion            =       br.ReadUInt32( );               // The policy structure version

                StoragePolicy.SerializeOut( br );

                // Skips the two reserved bytes that the write path fills with zeros.
                br.ReadBytes( 2 );                                                      // reserved
                NamespaceConfiguration.SerializeOut( br );
                NamespacePerformance.SerializeOut( br );
                NamespaceSecurity.SerializeOut( br );
                NamespaceUpdateAndRecovery.SerializeOut( br );
                NamespaceDiagnostics.SerializeOut( br );

                foreach ( BiosIqScenarioPolicy policy in this.Scenarios.Values )
                {
                    policy.MainControl          =   ( BiosIqPolicyMainControlKnob ) br.ReadByte( );
                    policy.NamespaceId          =   ( BiosIqNamespaceId ) br.ReadByte( );
                }

                long bytesRead                  =       br.BaseStream.Position - startOfReadPosition;
                // Example: a PolicySize of 100 with 92 bytes parsed leaves 8 bytes, which are
                // copied into _extraPolicyData; zero or less takes the else branch.
                long bytesRemaining             =       _policySize - bytesRead;

                _log?.Debug( $"GetBiosIqDynamicPolicy: policySize: {this._policySize}" );
                _log?.Debug( $"GetBiosIqDynamicPolicy: bytesRead: {bytesRead}" );
                _log?.Debug( $"GetBiosIqDynamicPolicy: bytesRemaining: {bytesRemaining}" );


                if ( bytesRemaining > 0 )
                {
                    _extraPolicyData            =       new System.Nullable<byte>[ bytesRemaining ];      // Handle the case where there may be extra stuff.

                    for ( uint i = 0; i < bytesRemaining; ++i )
                        _extraPolicyData[ i ]   =       br.ReadByte( );
                }
                else
                {
                    // A one-element array holding null signals to ConstructPolicyBuffer that there
                    // is nothing extra to append.
                    _extraPolicyData            =       new System.Nullable<byte>[ 1 ];
                    _extraPolicyData[0]         =       null;
                }
                
                _log?.Debug( $"_extraPolicyData.Length: {this._extraPolicyData.Length}" );
            }
            catch ( Exception wmiException )
            {
                _log?.Error( "Failure during BiosIqDynamicPolicy." ).Debug( wmiException );
                throw;
            }
        }
    }
    #endregion
}
