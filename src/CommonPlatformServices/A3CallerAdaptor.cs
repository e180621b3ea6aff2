/*
 * Reads adaptor information through the A3 caller by sending function 0x24 with selector 0x00 and
 * a request code, then turning two reserved return values into exceptions. GetId and
 * GetDesignPower run the same sequence and differ only in the request code and the error text.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public class A3CallerAdaptor : IAdaptor
{
    private readonly IA3Caller _caller;

    /// <summary>
    ///     Default constructor
    /// </summary>
    /// <param name="caller">IA3Caller object</param>
    public A3CallerAdaptor(IA3Caller caller)
    {
        _caller = caller;
    }

    private enum InfoRequestDataCode
    {
        AdaptorId = 0x00,
        DesignPower = 0x03
    }

    public ushort GetId()
    {
        var retVal = _caller.SendA3CmdRetVal(0x24, 0x00, (byte)InfoRequestDataCode.AdaptorId);

        // 0xffff signals an A3 error and 0xfffe that the data is unavailable; any other value,
        // including 0, is returned as the result.
        if (retVal == 0xffff)
        {
            throw new DtpException($@"GetId: A3 Error Occurred");
        }

        if (retVal == 0xfffe)
        {
            throw new DtpException($@"GetId: Info not available with A3 call");
        }

        return retVal;
    }

    public ushort GetDesignPower()
    {
        var retVal = _caller.SendA3CmdRetVal(0x24, 0x00, (byte)InfoRequestDataCode.DesignPower);

        if (retVal == 0xffff)
        {
            throw new DtpException($@"GetDesignPower: A3 Error Occurred");
        }

        if (retVal == 0xfffe)
        {
            throw new DtpException($@"GetDesignPower: Info not available with A3 call");
        }

        return retVal;
    }
}
