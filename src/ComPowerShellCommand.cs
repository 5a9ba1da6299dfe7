/*
 * Wraps one PowerShell Command so a COM client can attach parameters through typed methods; each
 * method appends to the command's parameter list, which the owning pipeline later submits as it
 * stands.
 */
using System.Management.Automation.Runspaces;

namespace ComPowerShellAdapterLib
{
    class ComPowerShellCommand : IComPowerShellCommand
    {
        private Command CommandInstance = null;

        public ComPowerShellCommand(Command commandInstance)
        {
            this.CommandInstance = commandInstance;
        }

        #region IComPowerShellCommand - Use

        public void AddParameterWithoutValue(string name)
        {
            // This is actually a switch parameter. A typical use is with -Force for a number of cmdlets
            this.CommandInstance.Parameters.Add(new CommandParameter(name));
        }

        public void AddStringParameter(string name, string value)
        {
            this.AddParameter(name, value);
        }

        public void AddGuidParameter(string name, System.Guid value)
        {
            this.AddParameter(name, value);
        }

        public void AddIntegerParameter(string name, int value)
        {
            this.AddParameter(name, value);
        }

        public void AddLongIntegerParameter(string name, long value)
        {
            this.AddParameter(name, value);
        }

        public void AddBooleanParameter(string name, bool value)
        {
            this.AddParameter(name, value);
        }

        public void AddNullParameter(string name)
        {
            // The parameter gets no value argument, so at trace level 2 it is logged as $null.
            this.CommandInstance.Parameters.Add(name);
        }

        public void AddStringArrayParameter(string name, string values, char separator)
        {
            // Splits one delimited string into a string array, e.g. "a,b,,c" with ',' gives four
            // elements, one of them empty; a null values string throws.
            this.AddParameter(name, values.Split(separator));
        }

        void AddParameter(string name, object value)
        {
            this.CommandInstance.Parameters.Add(new CommandParameter(name, value));
        }
        #endregion IComPowerShellCommand - Use
    }
}
