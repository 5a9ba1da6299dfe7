/*
 * Internal contract for an object that supplies a PowerShell Runspace.
 */
namespace ComPowerShellAdapterLib
{
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;

    internal interface IRunspaceProvider
    {
        Runspace ProvideRunspace();
    }
}
