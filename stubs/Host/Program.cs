// The host program: starts the mod in the current folder, then runs each line of standard input in the console.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            World.Start(Environment.CurrentDirectory);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit") break;
                if (line.Length > 0) World.Run(line);
            }
            return 0;
        }
    }
}
