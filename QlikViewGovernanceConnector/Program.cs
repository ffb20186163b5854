/*
 * Starts the process by handing all command-line arguments to brivaTro.Program.Main.
 */
using System;

namespace QlikViewGovernanceConnector
{
    public class Program
    {
        /// <summary>
        /// Makes the main thread a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            brivaTro.Program.Main(args);
        }
    }
}
