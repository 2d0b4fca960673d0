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
                // The log is written to the console; what the start wrote is kept.
                var console = Console.Out;
                var log = new StringWriter();
                Console.SetOut(log);
                try
                {
                    Host.World.Start(Folder);
                }
                finally
                {
                    Console.SetOut(console);
                }
                Log = log.ToString();
                _started = true;
            }
        }

        // What the start wrote to the log.
        public static string Log { get; private set; } = "";

        public static string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "quaveto.quaveto.cfg");
    }

    [CollectionDefinition("mod", DisableParallelization = true)]
    public sealed class ModCollection { }
}
