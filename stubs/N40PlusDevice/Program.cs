// Stand-in for the N40 Plus NDI encoder/decoder (hardware this machine lacks); not the device itself.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace N40PlusDevice {
    public static class Program {
        /// <summary>Usage: N40PlusDevice [port] [user] [password], defaults 8080 admin admin. Runs until Ctrl+C or SIGTERM.</summary>
        public static int Main(string[] args) {
            int port = 8080;
            if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port)) {
                Console.Error.WriteLine("Usage: N40PlusDevice [port] [user] [password]");
                return 2;
            }
            string user = args.Length > 1 ? args[1] : "admin", password = args.Length > 2 ? args[2] : "admin";
            ManualResetEvent stop = new ManualResetEvent(false);
            Action<PosixSignalContext> onSignal = c => { c.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            using (DeviceServer server = DeviceServer.Start(port, user, password)) {
                Console.WriteLine("N40 Plus device stand-in on http://127.0.0.1:" + server.Port + " (user " + user + ")");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
