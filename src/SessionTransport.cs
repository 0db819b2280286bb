/*
 * Decides whether any of a set of process IDs owns an established TCP row to one fixed host and
 * port. A hostname is resolved once in the background, and the connection table is read again at
 * most every half second. Between reads the last verdict is returned unchanged, and any failure
 * gives Unknown and is kept in Failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Obvito.Portlink.Customer
{
    // Reports whether a TCP connection owned by the given processes reaches
    // this exact endpoint, as seen in the system's connection table.
    internal sealed class SessionTransport
    {
        private readonly Stopwatch age = Stopwatch.StartNew();
        private readonly int port;
        private readonly Func<List<TcpConnection>> read;
        /// <summary>
        /// Starting at -1000 makes the first Sample read at once, since 0 - (-1000) = 1000 ms is
        /// past the 500 ms window.
        /// </summary>
        private long sampledAt = -1000;
        private IPAddress[] addresses;
        private Task<IPAddress[]> resolution;
        private TransportState state = TransportState.Unknown;
        public Exception Failure { get; private set; }

        public SessionTransport(string endpoint)
            : this(endpoint, TcpTable.Read)
        {
        }

        internal SessionTransport(string endpoint, Func<List<TcpConnection>> reader)
        {
            read = reader;
            // The last colon splits host from port, so "bore.pub:12345" gives "bore.pub" and
            // 12345; input with no colon makes Substring throw.
            int split = endpoint.LastIndexOf(':');
            string host = endpoint.Substring(0, split);
            port = int.Parse(endpoint.Substring(split + 1), CultureInfo.InvariantCulture);
            IPAddress address;
            // An IP literal skips DNS; a hostname starts resolving now so Sample can poll it
            // without blocking.
            if (IPAddress.TryParse(host, out address)) addresses = new[] { address };
            else resolution = Task<IPAddress[]>.Factory.FromAsync(
                Dns.BeginGetHostAddresses, Dns.EndGetHostAddresses, host, null);
        }

        public TransportState Sample(ICollection<int> owners)
        {
            // Reuse the last verdict for half a second between table reads.
            if (age.ElapsedMilliseconds - sampledAt < 500) return state;
            sampledAt = age.ElapsedMilliseconds; Failure = null;
            try
            {
                if (addresses == null)
                {
                    // Until DNS completes the verdict is Unknown, not Absent; a failed lookup
                    // rethrows from GetResult on every read, so addresses stays null and the
                    // verdict stays Unknown.
                    if (!resolution.IsCompleted) return state = TransportState.Unknown;
                    addresses = resolution.GetAwaiter().GetResult()
                        .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
                }
                return state = TcpTable.Match(read(), owners, addresses, port);
            }
            catch (Exception error) { Failure = error; return state = TransportState.Unknown; }
        }
    }
}
