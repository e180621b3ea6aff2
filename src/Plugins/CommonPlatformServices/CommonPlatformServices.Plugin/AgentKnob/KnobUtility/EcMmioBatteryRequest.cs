/*
 * Sends battery requests to the embedded controller as extension methods on IMmioCaller. Each
 * method puts a one-byte sub-command at the front of an MmioBuffer whose first argument is 1, and
 * throws a DtpException if the reply fails. Callers get the reply buffer back only after its
 * status checks pass, so they need not test Success themselves.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public static class EcMmioBatteryRequest
{
	public static MmioBuffer SendBattmanRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		// The payload is sub-command byte 2 followed by the caller's parameters, so parameters {5,
		// 6} are sent as {2, 5, 6}.
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(1,
			new byte[] { 2 }.Concat(subCommandParameters).ToArray()));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcBattery " +
			                       "BattManData: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}

	public static MmioBuffer SendBatteryNumericDataRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(1,
			new byte[] { 0 }.Concat(subCommandParameters).ToArray()));

		// Only the numeric-data request also requires IsDataValid, so a reply that reports success
		// but carries invalid data still throws here.
		if (!response.Success() || !response.IsDataValid())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcBattery " +
			                       "NumericData: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}

	public static MmioBuffer SendBatteryStringDataRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(1,
			new byte[] { 1 }.Concat(subCommandParameters).ToArray()));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcBattery " +
			                       "StringData: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}

	public static MmioBuffer SendBatteryInstallCheckRequest(this IMmioCaller ecMmioCaller)
	{
		// The install check sends just its sub-command byte 3, with no parameters.
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(1,
			new byte[] { 3 }));

		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcBattery " +
			                       "InstallCheck: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}
}
