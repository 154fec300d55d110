using System;

namespace MelvaRel
{
    /// <summary>
    /// What the command line asks for: the dashboard address, developer mode,
    /// the debugging port and the uninstall that Apps &amp; features runs.
    /// </summary>
    internal sealed class Options
    {
        public string Url { get; private set; }
        public bool Dev { get; private set; }
        public int DebugPort { get; private set; }
        public bool Uninstall { get; private set; }

        public static Options Parse(string[] args)
        {
            Options opts = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--url": opts.Url = next; i++; break;
                    case "--dev": opts.Dev = true; break;
                    case "--uninstall": opts.Uninstall = true; break;
                    case "--debug-port":
                        int port;
                        if (Int32.TryParse(next, out port) && port > 0 && port <= 65535) opts.DebugPort = port;
                        i++;
                        break;
                }
            }
            return opts;
        }
    }
}
