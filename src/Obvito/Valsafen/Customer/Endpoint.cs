/*
 * Validates a technician-supplied endpoint and rewrites it as lowercase-host:port or
 * dotted-decimal IPv4:port. Each failed check returns false with a message in error, and address
 * is set only on success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Obvito.Valsafen.Customer
{
    public static class Endpoint
    {
        public static bool TryParse(string input, out string address, out string error)
        {
            address = null;
            // Checks that return false without setting error report this generic message.
            error = "Enter the hostname or IPv4 address and port your technician sent.";
            var value = (input ?? "").Trim();
            if (value.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
            if (value.Length == 0 || value.Length > 260 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return false;
            int split = value.LastIndexOf(':');
            // Rejects a missing colon, an empty host such as ":80", and any second colon, so
            // "::1:80" fails.
            if (split <= 0 || value.IndexOf(':') != split) { error = "Use hostname:port or IPv4:port. This engine adapter does not support IPv6."; return false; }
            string host = value.Substring(0, split), portText = value.Substring(split + 1);
            int port;
            // The digit-only scan rejects "+80", and int.TryParse fails on overlong digit runs.
            if (portText.Length == 0 || portText.Any(c => c < '0' || c > '9') || !int.TryParse(portText, out port) || port < 1 || port > 65535)
            { error = "The port must be a number between 1 and 65535."; return false; }
            if (host.Length > 253 || host.Any(c => !Ascii.IsAsciiLetterOrDigitCompat(c) && c != '.' && c != '-')) return false;
            // A host of only digits and dots is treated as IPv4, so "1.2.3" fails instead of being
            // read as a name.
            if (host.All(c => char.IsDigit(c) || c == '.')) {
                var parts = host.Split('.'); byte part;
                if (parts.Length != 4 || parts.Any(x => x.Length == 0 || x.Length > 3 || !byte.TryParse(x, out part))) return false;
                IPAddress ip;
                if (!IPAddress.TryParse(host, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
                host = string.Join(".", parts.Select(x => int.Parse(x).ToString(CultureInfo.InvariantCulture)));
            } else {
                var labels = host.Split('.');
                // A trailing dot yields an empty label and is rejected.
                if (labels.Any(x => x.Length == 0 || x.Length > 63 || x[0] == '-' || x[x.Length - 1] == '-')) return false;
                if (Uri.CheckHostName(host) != UriHostNameType.Dns) return false;
                host = host.ToLowerInvariant();
            }
            // The port is rebuilt from the number, so "Example.COM:0080" becomes "example.com:80".
            address = host + ":" + port.ToString(CultureInfo.InvariantCulture);
            error = null;
            return true;
        }
    }

    static class Ascii
    {
        public static bool IsAsciiLetterOrDigitCompat(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
        }
    }
}
