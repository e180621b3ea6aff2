/*
 * Queries and checks the BIOS admin password through DACI calls. Each method fills a
 * DaCallStandardInterface with a class and selector, has the DACI caller build and run a buffer,
 * then reads the response struct from offset 0 of that same buffer. VerifyAdminPassword first
 * calls GetPasswordInfo, so it can reject a password of the wrong length before sending it.
 */
using Torritix.GalveVex.Plugins.CommonPlatformServices.Interfaces;
using Torritix.GalveVex.Sdk.Common.Utilities.Extensions;
using Torritix.GalveVex.Sdk.Exceptions;
using System;
using System.Text;

namespace Torritix.GalveVex.Plugins.CommonPlatformServices.Utilities
{


    internal class PasswordManager
    {
        private readonly IDaciCaller _daciCaller;
        
        #region ctor

        public PasswordManager()
        {
            _daciCaller = new DaciCaller();
        }

        #endregion

        public bool IsAdminPasswordSet(WmiDescriptor wmi)
        {
            var req = new DaCallStandardInterface()
            {
                Class = 10,
                Selector = 1
            };

            var buffer = _daciCaller.BuildBuffer(wmi, req);
            // The buffer is passed by ref, so the response replaces the request and is parsed from
            // offset 0 below.
            _daciCaller.ExecDACommand(wmi, ref buffer);

            var response = ByteMapper.BytesToStruct<DaCallStandardInterface>(buffer, 0);
            if (response.cbRes1 == DaciErrorCodeEnum.ErrorProcessingLibraryCall) throw new DtpException("DACI interface not executed");

            // Only an error-free reply whose low byte of cbRes2 is zero returns true; other error
            // codes give false instead of throwing.
            return (response.cbRes1 == DaciErrorCodeEnum.NoError) && ((response.cbRes2 & 0xFF) == 0);
        }

        public UInt32 VerifyAdminPassword(WmiDescriptor wmi, string password)
        {
            var pwdInfo = GetPasswordInfo(wmi);

            // Length is counted in chars. With a MaxLength of 32, a 33-char password throws here
            // and is never sent.
            if (password.Length > pwdInfo.MaxLength) throw new DtpException("Password is too long");
            if (password.Length < pwdInfo.MinLength) throw new DtpException("Password is too short");


            var req = new DaCallStandardInterface()
            {
                Class = 10,
                Selector = 4,
                ArgAttrib = DaCbArgAttributeEnum.DaCbArgAttrMemPtr
            };

            // Encoding.ASCII turns each non-ASCII char into '?', so the byte count equals
            // password.Length.
            var encodingPwd = Encoding.ASCII.GetBytes(password);
            var buffer = _daciCaller.BuildBuffer(wmi, req, encodingPwd);
            _daciCaller.ExecDACommand(wmi, ref buffer);

            var response = ByteMapper.BytesToStruct<DaCallStandardInterface>(buffer, 0);

            if (response.cbRes1 == DaciErrorCodeEnum.ErrorProcessingLibraryCall) throw new DtpException("DACI interface not executed");
            // Error codes other than the library-call failure yield 0 rather than an exception.
            if (response.cbRes1 != DaciErrorCodeEnum.NoError) return 0;

            return response.cbRes2;
            
        }

        public PasswordInfo GetPasswordInfo(WmiDescriptor wmi)
        {
            var req = new DaCallStandardInterface
            {
                Class = 10,
                Selector = 3
            };

            var buffer = _daciCaller.BuildBuffer(wmi, req);
            _daciCaller.ExecDACommand(wmi, ref buffer);

            var response = ByteMapper.BytesToStruct<DaCallStandardInterface>(buffer, 0);
            if (response.cbRes1 != DaciErrorCodeEnum.NoError)
            {
                throw new DtpException("Daci call unsuccessful, could not get pasword min/max length");
            }

            // The bounds come from bytes 1 and 2 of cbRes2 in BitConverter order. On a
            // little-endian machine, cbRes2 0x00082000 gives MaxLength 0x20 (32) and MinLength 8.
            return new PasswordInfo()
            {
                MaxLength = BitConverter.GetBytes(response.cbRes2)[1],
                MinLength = BitConverter.GetBytes(response.cbRes2)[2]
            };
        }
    }
}
