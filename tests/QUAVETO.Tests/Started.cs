using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUAVETO.Tests
{
    // The mod started once for all tests, the way the host starts it, in a folder of its own.
    public sealed class Started
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "quaveto-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly object Gate = new object();
        private static bool _started;

        public static void Ensure()
        {
            lock (Gate)
            {
                if (_started) return;
                Directory.CreateDirectory(Folder);
                Host.World.Start(Folder);
                _started = true;
            }
        }

        public static string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "quaveto.quaveto.cfg");
    }

    [CollectionDefinition("mod", DisableParallelization = true)]
    public sealed class ModCollection { }
}
