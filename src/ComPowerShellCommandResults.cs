/*
 * Exposes a pipeline's output collection to COM as a count plus an indexer.
 */
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace ComPowerShellAdapterLib
{
    internal class ComPowerShellCommandResults : IComPowerShellCommandResults
    {
        private Collection<PSObject> CommandResults;

        public ComPowerShellCommandResults(Collection<PSObject> commandResults)
        {
            this.CommandResults = commandResults;
        }

        #region IComPowerShellCommandResults - use
        public int Count
        {
            get
            {
                return this.CommandResults.Count;
            }
        }

        public IComPowerShellObject this[int index]
        {
            get
            {
                // A fresh wrapper is built on each access, so two reads of one index give distinct
                // objects over the same PSObject; an index outside 0..Count-1 throws from the
                // collection.
                return new ComPowerShellObject(this.CommandResults[index]);
            }
        }
        #endregion IComPowerShellCommandResults - use
    }
}
