/*
 * Sends thermal requests through IMmioCaller on the same MmioBuffer first argument 3 as the fan
 * requests, with sub-command 2 for the install count and 3 for temperature and class. The fan
 * helpers use 0 and 1 within that same group, so each byte selects exactly one request. An
 * unsuccessful reply raises a DtpException with the reply's status and data length.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public static class EcMmioThermalRequest
{
	public static MmioBuffer SendThermalNumberofInstallRequest(this IMmioCaller ecMmioCaller)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(3,
			new byte[] { 2 }));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcThermal " +
			                       "InstallCheck: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}

	public static MmioBuffer SendThermalTemperatureAndClassRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(3,
			new byte[] { 3 }.Concat(subCommandParameters).ToArray()));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcThermal " +
			                       "GetTemperature: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}
}
