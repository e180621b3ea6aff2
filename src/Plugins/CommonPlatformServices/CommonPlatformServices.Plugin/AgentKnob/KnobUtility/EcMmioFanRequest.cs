/*
 * Sends fan requests to the embedded controller through IMmioCaller, using MmioBuffer first
 * argument 3 with sub-command byte 0 for the install check and 1 for speed. If the reply is not
 * successful, it throws a DtpException carrying the reply's status and data length.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public static class EcMmioFanRequest
{
	public static MmioBuffer SendFanInstallCheckRequest(this IMmioCaller ecMmioCaller)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(3,
			new byte[] { 0 }));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcThermal " +
			                       "InstallCheck: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}

	public static MmioBuffer SendFanSpeedRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		// Speed parameters follow byte 1, so parameters {0} are sent as {1, 0}.
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(3,
			new byte[] { 1 }.Concat(subCommandParameters).ToArray()));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcThermal " +
			                       "Speed: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}
}
