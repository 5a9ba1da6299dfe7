/*
 * A read-only COM view over the property names gathered by the object wrappers; only Count and an
 * indexer are exposed, so a COM client iterates by index from 0 to Count-1.
 */
using System.Collections.Generic;

namespace ComPowerShellAdapterLib
{
    class ComPowerShellPropertyNameList : IComPowerShellPropertyNameList
    {
        private IList<string> Names;

        public ComPowerShellPropertyNameList(IList<string> names)
        {
            this.Names = names;
        }

        #region IComPowerShellPropertyNameList - Use
        public int Count
        {
            get
            {
                return this.Names.Count;
            }
        }

        public string this[int index]
        {
            get
            {
                return this.Names[index];
            }
        }
        #endregion IComPowerShellPropertyNameList - Use
    }
}
