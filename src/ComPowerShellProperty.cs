/*
 * Wraps one property value, or one element of an array property, and offers typed reads for COM.
 * Each typed accessor casts to a nullable type with as, and on failure throws
 * InvalidOperationException naming the property and the value's assembly-qualified type. Apart
 * from unsigned to signed integers, no numeric or string conversion takes place.
 */
using System;

namespace ComPowerShellAdapterLib
{
    class ComPowerShellProperty : IComPowerShellProperty
    {
        private object Prop;
        private string PropName;

        public ComPowerShellProperty(object prop, string propName)
        {
            this.Prop = prop;
            this.PropName = propName;
        }

        #region IComPowerShellProperty - Use
        public string TypeName
        {
            get
            {
                // Null for a null value, which then appears as an empty type name in the cast
                // error message.
                return this.Prop == null ? null : this.Prop.GetType().AssemblyQualifiedName;
            }
        }

        public string PropertyName
        {
            get
            {
                return this.PropName;
            }
        }

        public string Text
        {
            get
            {
                return this.Prop.ToString();
            }
        }

        public string AsString
        {
            get
            {
                // Only an actual string passes; a null value also fails the check.
                string result = this.Prop as string;
                this.EnsureCastIsCorrect(result);

                return result;
            }
        }

        public Guid AsGuid
        {
            get
            {
                // as on a boxed value gives null for any other type, e.g. a string holding GUID
                // text is rejected.
                Guid? result = this.Prop as Guid?;
                this.EnsureCastIsCorrect<Guid>(result);
                return result.Value;
            }
        }

        public int AsInteger
        {
            get
            {
                int? result = this.Prop as int?;
                if (result != null)
                {
                    return result.Value;
                }

                // An unsigned value is accepted and reinterpreted bit for bit, e.g. 4294967295
                // becomes -1; RaiseInvalidCast always throws, so the last line runs only when a
                // value is present.
                uint? unsignedResult = this.Prop as uint?;
                if (unsignedResult == null)
                {
                    this.RaiseInvalidCast();
                }

                return (int)unsignedResult.Value;
            }
        }

        public long AsLongInteger
        {
            get
            {
                long? result = this.Prop as long?;
                if (result != null)
                {
                    return result.Value;
                }

                ulong? unsignedResult = this.Prop as ulong?;
                if (unsignedResult == null)
                {
                    this.RaiseInvalidCast();
                }

                return (long)unsignedResult.Value;
            }
        }

        public bool AsBoolean
        {
            get
            {
                bool? result = this.Prop as bool?;
                this.EnsureCastIsCorrect<bool>(result);
                return result.Value;
            }
        }

        public IComPowerShellObject AsObject
        {
            get
            {
                // No type check is made: any value, a string or number included, is wrapped so its
                // public properties can be browsed by reflection.
                return new ComPowerShellObjectReflectionAdapter(this.Prop);
            }
        }

        void EnsureCastIsCorrect(object result)
        {
            if (result == null)
            {
                this.RaiseInvalidCast();
            }            
        }

        void EnsureCastIsCorrect<T>(Nullable<T> result) where T : struct
        {
            if (!result.HasValue)
            {
                this.RaiseInvalidCast();
            }            
        }

        void RaiseInvalidCast()
        {
            throw new InvalidOperationException(String.Format("Unable to cast property '{0}' with type '{1}' to the desired type.", this.PropertyName, this.TypeName));
        }
        #endregion IComPowerShellProperty - Use
    }
}
