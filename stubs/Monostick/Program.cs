// Runs the MONOSTICK stand-in (Monostick.cs) on its own, for the example or a manual try:
//   dotnet run --project stubs/Monostick -- --port /tmp/monostick --children 1,2 --ad 1000,1600,-400
// Options: --port PATH (a symlink to the pty there), --children 1,2, --ad (raw AD readings),
// --appid, --ch, --sid (the parent's starting values); numbers in decimal or 0x hex.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Monostick
{
    public static class Program
    {
        private static long number(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(s.Substring(2), 16) : long.Parse(s);
        }

        public static void Main(string[] args)
        {
            string port = null;
            byte[] children = { 1 };
            int[] ad = null;
            uint appId = 0x05a895f1, sid = 0x81000001;
            int ch = 1;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                long[] list() => args[i + 1].Split(',').Select(number).ToArray();
                switch (args[i])
                {
                    case "--port": port = args[i + 1]; break;
                    case "--children": children = list().Select(v => (byte)v).ToArray(); break;
                    case "--ad": ad = list().Select(v => (int)v).ToArray(); break;
                    case "--appid": appId = (uint)list()[0]; break;
                    case "--ch": ch = (int)list()[0]; break;
                    case "--sid": sid = (uint)list()[0]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }

            using (var device = new Monostick(children, ad, appId, ch, sid))
            {
                string name = device.PortName;
                if (port != null)
                {
                    File.Delete(port);
                    File.CreateSymbolicLink(port, device.PortName);
                    name = port;
                }
                Console.WriteLine(name);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
