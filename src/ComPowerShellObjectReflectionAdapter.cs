/*
 * Offers the same COM object interface over an arbitrary .NET value by reflecting over its public,
 * non-indexed instance properties, so a nested property value can be browsed like a PowerShell
 * result. Names match exactly and case-sensitively, and null-valued properties count as absent, as
 * in the PSObject-based wrapper. Every call re-reads values through the property getters, so
 * getters run again on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace ComPowerShellAdapterLib
{
    // Exposes the public instance properties of a plain .NET object
    class ComPowerShellObjectReflectionAdapter : IComPowerShellObject
    {
        private object Obj;

        /// <summary>
        /// The value is stored as given; with a null value, every member throws once it reaches
        /// GetType or ToString.
        /// </summary>
        public ComPowerShellObjectReflectionAdapter(object obj)
        {
            this.Obj = obj;
        }

        public string Text
        {
            get
            {
                return this.Obj.ToString();
            }
        }

        #region IComPowerShellObject - Use
        public bool HasProperty(string propertyName)
        {
            foreach (PropertyInfo property in this.GetProperties())
            {
                if (property.Name.Equals(propertyName))
                {
                    // The first property with a matching name decides the answer, and a null value
                    // in it gives false.
                    return property.GetValue(this.Obj, null) != null;
                }
            }

            return false;
        }

        public bool IsArrayProperty(string propertyName)
        {
            object value = this.GetPropertyInternal(propertyName);
            return value is IList;
        }

        public IComPowerShellProperty GetProperty(string propertyName)
        {
            object value = this.GetPropertyInternal(propertyName);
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
            foreach (PropertyInfo property in this.GetProperties())
            {
                if (property.GetValue(this.Obj, null) != null)
                {
                    names.Add(property.Name);
                }
            }

            return new ComPowerShellPropertyNameList(names);
        }
        #endregion IComPowerShellObject - Use

        #region Private Members
        object GetPropertyInternal(string propertyName)
        {
            object value = null;
            foreach (PropertyInfo property in this.GetProperties())
            {
                if (property.Name.Equals(propertyName))
                {
                    value = property.GetValue(this.Obj, null);
                    break;
                }
            }

            // An unknown name and a null value both end here, so the message says the property
            // does not exist even when it exists but holds null.
            if (value == null)
            {
                throw new InvalidOperationException(String.Format("Property '{0}' does not exist.", propertyName));
            }

            return value;
        }

        /// <summary>
        /// Nothing is cached, so every public method reflects over the type again.
        /// </summary>
        PropertyInfo[] GetProperties()
        {
            // Indexed properties (a string's Chars, a list's Item) have no value without an index
            return Array.FindAll(this.Obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public), property => property.GetIndexParameters().Length == 0);
        }
        #endregion Private Members
    }
}
