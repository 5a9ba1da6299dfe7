// Stand-in for Windows PowerShell's RunspaceConfiguration, which PowerShell 7 no longer has.
// It holds only what LocalRunspaceProvider calls and hands on to InitialSessionState: snap-ins
// are loaded as modules, PowerShell 7's counterpart of them.
namespace System.Management.Automation.Runspaces
{
    internal class RunspaceConfiguration
    {
        private InitialSessionState SessionState;

        private RunspaceConfiguration(InitialSessionState sessionState)
        {
            this.SessionState = sessionState;
        }

        public static RunspaceConfiguration Create()
        {
            InitialSessionState sessionState = InitialSessionState.CreateDefault();

            // A snap-in that can't be loaded makes the runspace fail to open.
            sessionState.ThrowOnRunspaceOpenError = true;
            return new RunspaceConfiguration(sessionState);
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            this.SessionState.ImportPSModule(name);
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            return configuration.SessionState;
        }
    }
}
