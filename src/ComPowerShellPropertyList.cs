/*
 * Exposes an array-valued property as an indexed list of single-value wrappers, each carrying the
 * array's property name so that cast errors still name it.
 */
using System.Collections;

namespace ComPowerShellAdapterLib
{
    class ComPowerShellPropertyList : IComPowerShellPropertyList
    {
        private IList List;
        private string PropName;

        public ComPowerShellPropertyList(IList list, string propName)
        {
            this.List = list;
            this.PropName = propName;
        }

        #region IComPowerShellPropertyList - Use
        public int Count
        {
            get
            {
                return this.List.Count;
            }
        }

        public IComPowerShellProperty this[int index]
        {
            get
            {
                // A new wrapper is built per access; an index out of range throws from the
                // underlying list.
                return new ComPowerShellProperty(this.List[index], this.PropName);
            }
        }
        #endregion IComPowerShellPropertyList - Use
    }
}
