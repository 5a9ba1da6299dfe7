/*
 * Defines the COM-visible entry object and its interface, through which a COM client opens a
 * PowerShell session, either on a remote endpoint or locally with extra snap-ins. Before the class
 * is first used, its static constructor redirects the application configuration file and
 * optionally attaches a trace log file, swallowing any failure from either step. Both connect
 * methods only build a session object, which opens its runspace in its constructor, so connection
 * errors surface from these calls.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ComPowerShellAdapterLib
{
    #region COM registration
    [ComVisible(true)]
    [Guid("CBA508C3-F3A9-4571-9E0D-E64EB56451D2")]
    public interface IComPowerShellAdapter
    {
        IComPowerShellSession ConnectRemote(
            string connectionUri,        // http://hostname:port | https://hostname:port | etc.
            string schemeUri,            // http://schemas.microsoft.com/powershell/microsoft.powershell | etc.
            string username,
            string password,
            Authentication authentication,
            CertificateCheckType certificateCheck);

        IComPowerShellSession Connect(
            string[] additionalSnapins); // Microsoft.PowerShell.SnapInDiagnostic | etc.
    }

    [ComVisible(true)]
    [Guid("F7A7621C-41CD-11E5-8BF4-930C1D5D46B0")]
    public enum Authentication
    {
        /// <summary>
        /// These values are turned into AuthenticationMechanism by a plain cast in the remote
        /// provider, so the order of members decides which mechanism each name selects.
        /// </summary>
        Default,
        Basic,
        Negotiate,
        NegotiateWithImplicitCredential,
        Credssp,
        Digest,
        Kerberos
    }

    [ComVisible(true)]
    [Guid("74F858FB-F87F-43C4-86C3-4CE33BC60AAF")]
    public enum CertificateCheckType
    {
        NoCheck,
        Default,
        SkipRevocationCheck
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid(ClassId)]
    public class ComPowerShellAdapter : IComPowerShellAdapter
    {
        internal const string ClassId = "704E22D7-4D37-474b-81B4-BAF789BD1318";        
        #endregion COM registration

        #region Static Ctor
        static ComPowerShellAdapter()
        {
            // Configuration is redirected before trace setup, and both helpers swallow exceptions,
            // so nothing escapes the static constructor; an escaping exception would leave the
            // type unusable for the whole AppDomain.
            TryChangeConfigFileName();
            TrySetupTrace();
        }
        #endregion Static Ctor
        
        #region Trace
        static void TryChangeConfigFileName()
        {
            try
            {
                AppConfigChanger.ChangeAppConfig("ComPsAdapter.config");
            }
            catch (Exception)
            {
            }
        }

        static void SetupTrace()
        {
            // Level "1" or "2" turns on the log file and also sets how much of each command the
            // pipeline traces; any other value, or an unset variable, leaves tracing off.
            LibConfig.AdapterLogDetalization = Environment.GetEnvironmentVariable("COM_POWERSHELL_ADAPTER_LOG");
            bool isTraceLogCreationEnabled = LibConfig.AdapterLogDetalization == "1" || LibConfig.AdapterLogDetalization == "2";
            if (!isTraceLogCreationEnabled)
            {
                return;
            }

            // One file per process, named by process id, so separate host processes write separate
            // logs; File.Create overwrites a file left with the same name.
            FileStream comPowerShellTraceFile = File.Create(Environment.ExpandEnvironmentVariables(
                @"%ProgramData%\Acronis\BackupAndRecovery\MMS\com_powershell_adapter_" + Process.GetCurrentProcess().Id + ".txt"));
            TextWriterTraceListener trace = new TextWriterTraceListener(comPowerShellTraceFile);
            Trace.Listeners.Add(trace);            
            Trace.AutoFlush = true;
        }

        static void TrySetupTrace()
        {
            try
            {
                SetupTrace();
            }
            catch (Exception)
            {
            }
        }
        #endregion Trace

        #region IComPowerShellAdapter Members - Use
        public virtual IComPowerShellSession ConnectRemote(
            string connectionUri,
            string schemeUri,
            string username,
            string password,
            Authentication authentication,
            CertificateCheckType certificateCheck)
        {
            // The session opens its runspace here and may retry up to five times, 30 seconds
            // apart, so this call can block for minutes.
            return new ComPowerShellSessionImpl(connectionUri, schemeUri, username, password, authentication, certificateCheck);
        }

        public virtual IComPowerShellSession Connect(string[] additionalSnapins)
        {
            return new ComPowerShellSessionImpl(additionalSnapins);
        }
        #endregion IComPowerShellAdapter Members - Use
    }
}
