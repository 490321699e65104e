/*
 * Runs the package in the folder given as the first argument for the gate and build given as the
 * second and third arguments. It then prints whether the package ran and the build's start count
 * and first and last start times.
 */
using Library;
using System;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// The host program's part: Example.exe FOLDER/ GATE BUILD [INIT]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var p = new Packet();
            p["ServiceGate"] = args[1];
            p["UpdateBuild"] = args[2];

            var init = new InitFile();
            // A fourth argument names a file of token=value lines, loaded into the init passed to
            // the run.
            if (args.Length > 3)
            {
                init.FileLoad(args[3]);
            }

            // The cast to Form picks that overload of Run over the one taking a WPF Window.
            var r = StartUp.Run((Form)null, args[0], p, init);

            var s = new StartUpStat();
            StartUp.StatGet(args[1], args[2], s);
            Console.WriteLine("Package ran: " + r);
            Console.WriteLine("RunCount: " + s.RunCount);
            Console.WriteLine("RunFirst: " + s.RunFirst);
            Console.WriteLine("RunLast: " + s.RunLast);
        }
    }
}
