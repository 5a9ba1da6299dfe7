/*
 * Builds a default local runspace configuration once, adds the requested snap-ins to it, and
 * creates a new runspace from that same configuration on each request.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ComPowerShellAdapterLib
{
    class LocalRunspaceProvider : IRunspaceProvider
    {
        RunspaceConfiguration Configuration = null;

        #region IRunspaceProvider Members - Use
        public LocalRunspaceProvider(string[] additionalSnapins)
        {
            this.Configuration = RunspaceConfiguration.Create();

            foreach (string additionalSnapin in additionalSnapins)
            {
                PSSnapInException psSnapInException = null;
                // Snap-in warnings returned through the out parameter are discarded; a null
                // snap-in array throws in this loop.
                this.Configuration.AddPSSnapIn(additionalSnapin, out psSnapInException);
            }
        }

        public Runspace ProvideRunspace()
        {
            return RunspaceFactory.CreateRunspace(this.Configuration);
        }
        #endregion IRunspaceProvider Members - Use
    }
}
