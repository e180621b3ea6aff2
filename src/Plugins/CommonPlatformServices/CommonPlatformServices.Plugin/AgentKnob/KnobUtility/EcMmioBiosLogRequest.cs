/*
 * Sends an EC MMIO request built from 4 and the given sub-command bytes, returning the response or
 * throwing DtpException when it fails.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Exceptions;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices;

public static class EcMmioBiosLogRequest
{
	public static MmioBuffer SendBiosLogRetrievalRequest(this IMmioCaller ecMmioCaller, byte[] subCommandParameters)
	{
		var response = ecMmioCaller.SendRequestBuffer(new MmioBuffer(4, subCommandParameters));

		// Success() also rejects a reply with success status but zero DataLength.
		if (!response.Success())
		{
			throw new DtpException($"Failure in EC MMIO command " +
			                       "MmioEcGetLog " +
			                       $"{BitConverter.ToString(subCommandParameters)}: " +
			                       $"{response.Header.Status}, DataLength = {response.Header.DataLength}");
		}

		return response;
	}
}
