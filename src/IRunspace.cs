/*
 * Internal contract for an object that creates PowerShell Pipeline instances.
 */
namespace ComPowerShellAdapterLib
{
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;

    internal interface IRunspace
    {
        Pipeline CreatePipelineExecutor();
    }
}
