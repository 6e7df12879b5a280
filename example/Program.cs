/*
 * Configures log4net's basic logging, builds one UnlockingCodeProtection with a logger for this
 * class, runs the single check chosen by the first argument and prints its result. The exit code
 * is 0 after a check and 2 for an unknown argument.
 */
using System;
using log4net;
using log4net.Config;
using LicenseValidator;

namespace Example
{
    /// <summary>
    /// Runs one check of the library and prints what it returns:
    /// no argument, the product check; tools; control; isactive.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            BasicConfigurator.Configure();
            UnlockingCodeProtection protection = new UnlockingCodeProtection(LogManager.GetLogger(typeof(Program)));

            // Only the first argument is read. The match is case-sensitive, so "Tools" falls
            // through to the usage message.
            string check = args.Length > 0 ? args[0] : "";
            switch (check)
            {
                case "":
                    Console.WriteLine(protection.CheckForUnlockingCode());
                    break;
                case "tools":
                    Console.WriteLine(protection.CheckForToolsUnlockingCode());
                    break;
                case "control":
                    Console.WriteLine(protection.CheckForSDControlUnlockingCode());
                    break;
                case "isactive":
                    Console.WriteLine(protection.CheckIsActiveSN());
                    break;
                default:
                    Console.Error.WriteLine("usage: Example.exe [tools|control|isactive]");
                    return 2;
            }
            return 0;
        }
    }
}
