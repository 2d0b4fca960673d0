// Stands in for BepInEx.BepInPlugin: the attribute that names a plugin (GUID, name, version).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        internal string GUID { get; }
        internal string Name { get; }
        internal Version Version { get; }
    }
}
