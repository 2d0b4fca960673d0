// Stands in for BepInEx.Logging.ManualLogSource: a named log that writes "[Level: Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        internal string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ": " + SourceName + "] " + data);
        }
    }
}
