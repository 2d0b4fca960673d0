// Stands in for BepInEx.Configuration.AcceptableValueBase: what values a setting may take.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        private protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal Type ValueType { get; }

        public abstract bool IsValid(object value);

        // The nearest acceptable value.
        internal abstract object Clamp(object value);

        // One comment line for the .cfg file.
        internal abstract string Describe();
    }
}
