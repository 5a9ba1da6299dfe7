/*
 * Presents one PowerShell result object to COM through name-based lookup on its PSObject property
 * set. A property counts as present only if it exists and its value is non-null. Each accessor
 * first checks presence, then whether the value is an IList, and returns either a single-value
 * wrapper or a list wrapper; asking for the wrong shape throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

namespace ComPowerShellAdapterLib
{
    // This wrapper is used for results retrieved by the command, which are run through 
    // the full pipeline
    class ComPowerShellObject : IComPowerShellObject
    {
        private PSObject ObjectInstance;

        public ComPowerShellObject(PSObject objectInstance)
        {
            this.ObjectInstance = objectInstance;
        }

        public string Text
        {
            get
            {
                return this.ObjectInstance.ToString();
            }
        }

        #region IComPowerShellObject - Use
        public bool HasProperty(string propertyName)
        {
            PSPropertyInfo property = this.ObjectInstance.Properties[propertyName];
            // A property holding null is reported as absent, so callers cannot tell a null value
            // from a missing name.
            return property != null && property.Value != null;
        }

        public bool IsArrayProperty(string propertyName)
        {
            object value = this.GetPropertyInternal(propertyName);
            return value is IList;
        }

        public IComPowerShellProperty GetProperty(string propertyName)
        {
            object value = this.GetPropertyInternal(propertyName);
            // Array and other IList values must be read through GetArrayProperty; strings are not
            // IList, so they pass as plain values.
            if (value is IList)
            {
                throw new InvalidOperationException(String.Format("Property '{0}' is an array. Plain property expected.", propertyName));
            }

            return new ComPowerShellProperty(value, propertyName);
        }

        public IComPowerShellPropertyList GetArrayProperty(string propertyName)
        {
            object value = this.GetPropertyInternal(propertyName);
            IList list = value as IList;
            if (list == null)
            {
                throw new InvalidOperationException(String.Format("Property '{0}' is not an array. Array expected.", propertyName));
            }

            return new ComPowerShellPropertyList(list, propertyName);
        }

        public IComPowerShellPropertyNameList GetPropertyNames()
        {
            List<string> names = new List<string>();
            foreach(PSPropertyInfo property in this.ObjectInstance.Properties)
            {
                // Null-valued properties are left out, which keeps this list consistent with
                // HasProperty.
                if (property.Value != null)
                {
                    names.Add(property.Name);
                }
            }

            return new ComPowerShellPropertyNameList(names);
        }
        #endregion IComPowerShellObject - Use

        #region Private Members
        void EnsurePropertyExists(string propertyName)
        {
            if (!this.HasProperty(propertyName))
            {
                throw new InvalidOperationException(String.Format("Property '{0}' does not exist.", propertyName));
            }
        }

        object GetPropertyInternal(string propertyName)
        {
            // The property is looked up twice, once in the existence check and once here; a
            // missing or null property throws before its value is read.
            this.EnsurePropertyExists(propertyName);
            return this.ObjectInstance.Properties[propertyName].Value;
        }
        #endregion Private Members
    }
}
