/*
 * Registers, once, a transport factory that builds a new CrestronHttpTransport per call, together
 * with a system clock; later calls return immediately.
 */
using Crestron.SimplSharp;
using Torsaren.N40Plus.Core;

namespace Torsaren.N40Plus.Runtime {
    public static class TorsarenRuntime {
        private static readonly object Sync = new object();
        private static bool _initialized;

        public static void Initialize() {
            lock (Sync) {
                if (_initialized)
                    return;
                SessionRegistry.Initialize(new TransportFactory(delegate {
                    return new CrestronHttpTransport();
                }), new SystemClock());
                _initialized = true;
            }
        }
    }
}
