// Stand-in for the Crestron SDK, used only to build and run the library off the control processor.
using System;
using System.Collections.Generic;

namespace Crestron.SimplSharp.Net {
    /// <summary>Headers of an HTTP or HTTPS request; Content-Type set by name sets ContentType.</summary>
    public sealed class RequestHeaders {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ContentType { get; set; }

        public void SetHeaderValue(string name, string value) {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Header name is required.");
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) ContentType = value;
            else Values[name] = value ?? string.Empty;
        }
    }
}
