/*
 * COM-visible session contract with a fixed GUID: it creates pipelines and can be closed.
 */
namespace ComPowerShellAdapterLib
{
    using System;
    using System.Runtime.InteropServices;

    [ComVisible(true)]
    [Guid("BADB1EEB-8D9F-4BF5-ABCB-ACF8414CF7D1")]
    public interface IComPowerShellSession
    {
        IComPowerShellPipeline CreatePipeline();

        void Close();
    }
}
