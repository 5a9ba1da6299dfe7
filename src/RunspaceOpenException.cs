/*
 * Wraps a runspace open failure. For remoting transport errors it also sets HResult from the
 * transport error code, so the open loop can decide on a retry by comparing that value with a
 * fixed set of HRESULTs.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Remoting;
using Hresult = System.UInt32;


namespace ComPowerShellAdapterLib
{
    [Serializable]
    internal class RunspaceOpenException : Exception
    {
        public RunspaceOpenException(Exception origin) : base(origin.Message, origin)
        {
            PSRemotingTransportException transportError = origin as PSRemotingTransportException;
            if (transportError != null)
            {
                if (transportError.ToString().Contains("[FailureCategory=AuthZ-CmdletAccessDeniedException]"))
                {
                    // When the message text names a cmdlet access denial, error code 5 is used in
                    // place of the transport's own code and converted to an HRESULT.
                    this.HResult = Utils.HresultFromErrorCode(5);                    
                }
                else
                {
                    this.HResult = Utils.HresultFromErrorCode(transportError.ErrorCode);
                }
            }            
        }

        public bool IsRetriable()
        {
            return Utils.IsRetriableHresult(this.HResult);
        }
    }
    
    static class Utils
    {
        #region Win32 HResult
        public static int HresultFromErrorCode(int errorCode)
        {
            // Zero and negative codes are returned unchanged, as values already in HRESULT form.
            if (errorCode <= 0)
            {
                return errorCode;
            }

            const Hresult FACILITY_WIN32 = 0x0007;
            const Hresult SEVERITY_ERROR = 0x80000000;
            const Hresult mask = 0x0000FFFF;

            Hresult result = Convert.ToUInt32(errorCode);
            result &= mask;
            // Keeps the low 16 bits and adds the Win32 facility and error severity, e.g. error
            // code 5 becomes 0x80070005.
            result |= ((FACILITY_WIN32 << 16) | SEVERITY_ERROR);

            return unchecked((int)result);
        }

        public static bool IsRetriableHresult(int hresult)
        {
            Hresult[] retriableErrors = new Hresult[] { 0x80540FA0, 0x80338012, 0x800704D5 };
            return Array.IndexOf(retriableErrors, unchecked((Hresult)hresult)) >= 0;
        }
        #endregion Win32 HResult
    }
}
