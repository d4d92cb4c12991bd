/*
 * Finds network controllers that answer on TCP port 8080, and checks one at a given IPv4 address,
 * from a small Windows Forms window. Discovery repeats multicast DNS queries for seven seconds and
 * follows each answer to the next query: service pointer, then service record, then host address.
 * It joins the service and address answers into list entries. Scan instead tries every address in
 * each interface's subnet that differs only in the last byte, using sixteen threads. Scan, the
 * form's direct check, and nothing in discovery, go through Connect and then Verify. The form runs
 * each action off the UI thread and hands log lines and list updates back to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PoolLabRecovery {
/// <summary>
/// The list box draws each item through ToString, so this text is what the user sees, and Address
/// is what selection copies into the address box.
/// </summary>
public sealed class Device {
    public string Address;
    public string Name;
    public override string ToString() { return Name + "    —    " + Address; }
}

public static class Dns {
    /// <summary>
    /// Reads a big-endian 16-bit value, for example bytes 0x01 0x02 give 258, and throws if fewer
    /// than two bytes remain at p.
    /// </summary>
    static int U16(byte[] b, int p) {
        if (p < 0 || p + 2 > b.Length) {
            throw new InvalidDataException();
        }
        return b[p] * 256 + b[p + 1];
    }
    /// <summary>
    /// Reads a possibly compressed name and moves offset past it as it sits in the message: past
    /// the zero byte, or past the first two-byte pointer if one was followed. The count n caps
    /// labels plus pointers at 128, so pointer loops end in an exception, and c caps the length at
    /// 255 counting length bytes. The result is lower-cased, and a root name gives an empty string.
    /// </summary>
    static string Name(byte[] b, ref int offset) {
        int p = offset, end = -1, n = 0, c = 0;
        var parts = new List<string>();
        for (;;) {
            if (p >= b.Length || ++n > 128) {
                throw new InvalidDataException("Invalid DNS name");
            }
            int len = b[p++];
            // Top bits 11 mark a pointer whose 14-bit target is the low six bits and the next
            // byte, so 0xC0 0x0C jumps to offset 12, the first byte after the header.
            if ((len & 192) == 192) {
                if (p >= b.Length) {
                    throw new InvalidDataException();
                }
                // Only the first pointer sets end, because the caller's offset must land just
                // after the name's in-line bytes, not after wherever later pointers lead.
                if (end < 0) {
                    end = p + 1;
                }
                p = (len & 63) * 256 + b[p];
                continue;
            }
            if ((len & 192) != 0 || len > 63) {
                throw new InvalidDataException();
            }
            if (len == 0) {
                break;
            }
            // Each label adds its length plus one length byte to c.
            if (p + len > b.Length || (c += len + 1) > 255) {
                throw new InvalidDataException();
            }
            parts.Add(Encoding.ASCII.GetString(b, p, len));
            p += len;
        }
        offset = end < 0 ? p : end;
        return String.Join(".", parts).ToLowerInvariant();
    }
    /// <summary>
    /// Returns only class-IN A, PTR and SRV records from the answer, authority and additional
    /// sections, each with a nonzero TTL. Messages shorter than a header, or with the response bit
    /// clear, give an empty list, and malformed ones throw InvalidDataException.
    /// </summary>
    public static List<Record> Parse(byte[] b) {
        var records = new List<Record>();
        if (b.Length < 12 || (b[2] & 128) == 0) {
            return records;
        }
        // Header counts sit at bytes 4, 6, 8 and 10, and the caps bound the work done on a
        // malformed message.
        int offset = 12, qd = U16(b, 4), total = U16(b, 6) + U16(b, 8) + U16(b, 10);
        if (qd > 100 || total > 1000) {
            throw new InvalidDataException();
        }
        for (int i = 0; i < qd; i++) {
            // Each question is skipped as its name plus four bytes of type and class.
            Name(b, ref offset); offset += 4;
            if (offset > b.Length) {
                throw new InvalidDataException();
            }
        }
        for (int i = 0; i < total; i++) {
            string name = Name(b, ref offset);
            if (offset + 10 > b.Length) {
                throw new InvalidDataException();
            }
            // The fixed part after the name is ten bytes: type, class, TTL and data length.
            // Masking the class with 0x7fff drops the mDNS cache-flush bit, so a flushed IN record
            // still reads as class 1.
            int type = U16(b, offset), klass = U16(b, offset + 2) & 0x7fff, length = U16(b, offset + 8);
            uint ttl = ((uint)b[offset + 4] << 24) | ((uint)b[offset + 5] << 16) | ((uint)b[offset + 6] << 8) | b[offset + 7];
            offset += 10;
            int next = offset + length;
            if (next > b.Length) {
                throw new InvalidDataException();
            }
            var record = new Record { Name = name, Type = type, Ttl = ttl };
            int point = offset;
            // In mDNS a zero TTL withdraws a record, so such records are skipped along with other
            // classes.
            if (klass == 1 && ttl > 0) {
                if (type == 1 && length == 4) {
                    byte[] address = new byte[4];
                    Buffer.BlockCopy(b, offset, address, 0, 4);
                    record.Address = new IPAddress(address);
                    records.Add(record);
                } else if (type == 12) {
                    record.Target = Name(b, ref point);
                    if (point > next) {
                        throw new InvalidDataException();
                    }
                    records.Add(record);
                } else if (type == 33 && length >= 7) {
                    record.Port = U16(b, offset + 4);
                    point = offset + 6;
                    record.Target = Name(b, ref point);
                    if (point > next) {
                        throw new InvalidDataException();
                    }
                    records.Add(record);
                }
            }
            // Moving by the declared data length skips records of any other type without parsing
            // them.
            offset = next;
        }
        return records;
    }
    /// <summary>
    /// Builds a one-question query with an all-zero header except a question count of 1. For
    /// "_http._tcp.local" and type 12 the name is 5 "_http", 4 "_tcp", 5 "local", 0, then 0x00
    /// 0x0C, then 0x80 if unicast is set, then 0x01 for class IN. A trailing dot is trimmed, and an
    /// empty label or one over 63 bytes throws ArgumentException.
    /// </summary>
    public static byte[] Query(string name, int type, bool unicast) {
        using (var m = new MemoryStream()) {
            m.Write(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
            foreach (string label in name.TrimEnd('.').Split('.')) {
                byte[] raw = Encoding.ASCII.GetBytes(label);
                if (raw.Length == 0 || raw.Length > 63) {
                    throw new ArgumentException();
                }
                m.WriteByte((byte)raw.Length);
                m.Write(raw, 0, raw.Length);
            }
            m.WriteByte(0);
            m.WriteByte((byte)(type >> 8));
            m.WriteByte((byte)type);
            m.WriteByte(unicast ? (byte)128 : (byte)0);
            m.WriteByte(1);
            return m.ToArray();
        }
    }
    /// <summary>
    /// Address is set only for type 1, Target for types 12 and 33, and Port only for 33.
    /// </summary>
    public sealed class Record {
        public string Name;
        public string Target;
        public int Type, Port;
        public uint Ttl;
        public IPAddress Address;
    }
}

public static class Network {
    /// <summary>
    /// Keeps IPv4 addresses of interfaces that are up and are neither loopback nor tunnel, dropping
    /// any whose first byte is 127, 169 or 0.
    /// </summary>
    public static List<UnicastIPAddressInformation> Interfaces() {
        var result = new List<UnicastIPAddressInformation>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != OperationalStatus.Up ||
              nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
              nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) {
                continue;
            }
            foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses) {
                byte[] b = a.Address.GetAddressBytes();
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && b[0] != 127 && b[0] != 169 && b[0] != 0) {
                    result.Add(a);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Matches six colon-separated hex pairs before "._http._tcp.local", in any case, such as
    /// "a1:b2:c3:d4:e5:f6._http._tcp.local".
    /// </summary>
    static bool MacService(string s) {
        return Regex.IsMatch(s, "^[0-9a-f]{2}(:[0-9a-f]{2}){5}\\._http\\._tcp\\.local$", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// For that example the colons go, giving "a1b2c3d4e5f6", and Substring(6) keeps the last three
    /// bytes, so the name ends in "D4E5F6".
    /// </summary>
    static string Display(string service) {
        string mac = service.Split('.')[0].Replace(":", String.Empty);
        return "POOLLAB_" + mac.Substring(6).ToUpperInvariant();
    }
    /// <summary>
    /// The dictionaries and set carry state between rounds. Each reply can widen the next round's
    /// queries: pointer targets lead to SRV queries, then SRV targets lead to A queries.
    /// </summary>
    public static List<Device> Discover(Action<string> log) {
        List<UnicastIPAddressInformation> nics = Interfaces();
        log("Discovery: " + nics.Count + " active IPv4 interface(s). Runtime: " + Environment.Version);
        var addresses = new Dictionary<string, IPAddress>();
        var services = new Dictionary<string, Dns.Record>();
        var names = new HashSet<string>();
        var devices = new List<Device>();
        using (var sender = new UdpClient(AddressFamily.InterNetwork)) {
            // Address reuse is set before binding, so the socket may share 5353 with another
            // responder where the system allows it.
            sender.ExclusiveAddressUse = false;
            sender.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            bool ephemeral = false;
            try {
                sender.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
            } catch (SocketException) {
                // Another mDNS implementation may already own 5353.
                sender.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                ephemeral = true;
                log("Using alternate discovery port.");
            }
            // The short receive timeout returns control about four times a second, so queries go
            // out on schedule and the deadline is checked.
            sender.Client.ReceiveTimeout = 250;
            foreach (UnicastIPAddressInformation nic in nics) {
                try {
                    // The socket joins the mDNS group on each interface, and a failed join only
                    // drops that interface.
                    sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse("224.0.0.251"), nic.Address));
                } catch (SocketException) { }
            }
            // Starting nextQuery at MinValue sends the first round at once.
            DateTime end = DateTime.UtcNow.AddSeconds(7), nextQuery = DateTime.MinValue;
            while (DateTime.UtcNow < end) {
                if (DateTime.UtcNow >= nextQuery) {
                    // Responders answer queries from a port other than 5353 directly to the
                    // sender, so the unicast-response bit is only needed when bound to 5353.
                    var queries = new List<byte[]> { Dns.Query("_http._tcp.local", 12, !ephemeral) };
                    foreach (string service in names) {
                        if (MacService(service) && !services.ContainsKey(service)) {
                            queries.Add(Dns.Query(service, 33, !ephemeral));
                        }
                    }
                    foreach (var record in services.Values) {
                        if (!addresses.ContainsKey(record.Target)) {
                            queries.Add(Dns.Query(record.Target, 1, !ephemeral));
                        }
                    }
                    // The outgoing interface is switched before each batch so every network gets
                    // the queries, and a send error skips the rest of that interface's batch.
                    foreach (UnicastIPAddressInformation nic in nics) {
                        try {
                            sender.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, nic.Address.GetAddressBytes());
                            foreach (byte[] q in queries) {
                                sender.Send(q, q.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
                            }
                        } catch (SocketException) { }
                    }
                    nextQuery = DateTime.UtcNow.AddSeconds(1);
                }
                try {
                    IPEndPoint from = null;
                    byte[] message = sender.Receive(ref from);
                    foreach (var record in Dns.Parse(message)) {
                        // Parse lower-cases every name, so A names here and SRV targets match as
                        // keys whatever case the responders used.
                        if (record.Type == 1) {
                            addresses[record.Name] = record.Address;
                        }
                        if (record.Type == 12 && record.Name == "_http._tcp.local") {
                            names.Add(record.Target);
                        }
                        // Only services on port 8080 are kept, the port Connect uses.
                        if (record.Type == 33 && record.Port == 8080 && MacService(record.Name)) {
                            services[record.Name] = record;
                        }
                    }
                } catch (SocketException error) {
                    // A timeout just ends this wait, while other socket errors abort discovery,
                    // and malformed packets are ignored.
                    if (error.SocketErrorCode != SocketError.TimedOut && error.SocketErrorCode != SocketError.WouldBlock) {
                        throw;
                    }
                } catch (InvalidDataException) { }
            }
        }
        // A service whose target never got an A record is dropped, and services sharing one IP
        // give one device, the first met in the dictionary.
        var added = new HashSet<string>();
        foreach (var service in services.Values) {
            IPAddress ip;
            if (addresses.TryGetValue(service.Target, out ip) && added.Add(ip.ToString())) {
                devices.Add(new Device { Name = Display(service.Name), Address = ip.ToString() });
            }
        }
        devices.Sort((a, b) => String.CompareOrdinal(a.Name, b.Name));
        return devices;
    }
    /// <summary>
    /// Connects to port 8080, waiting up to timeout milliseconds. On any failure the client is
    /// closed before the exception goes up; on success the caller owns the client.
    /// </summary>
    public static TcpClient Connect(string address, int timeout) {
        var client = new TcpClient();
        IAsyncResult pending = null;
        try {
            pending = client.BeginConnect(IPAddress.Parse(address), 8080, null, null);
            if (!pending.AsyncWaitHandle.WaitOne(timeout)) {
                throw new TimeoutException("Connection timed out. Check the network and IP address.");
            }
            client.EndConnect(pending);
            client.NoDelay = true;
            return client;
        } catch {
            client.Close();
            throw;
        } finally {
            // The wait handle is closed only once the connect has completed: under Mono, a connect
            // that ends after a timeout sets its handle, and a closed one throws on a pool thread.
            if (pending != null && pending.IsCompleted) {
                pending.AsyncWaitHandle.Close();
            }
        }
    }
    /// <summary>
    /// Requires "FG1=" with hex and ";" at the start or after ";", CR or LF, then "CHLORSTAT=" with
    /// hex and ";" at the start or after ";", and "CHLORTARG=" anywhere.
    /// </summary>
    static bool Fields(string s) {
        return Regex.IsMatch(s, "(?:^|[;\\r\\n])FG1=[0-9a-f]+;", RegexOptions.IgnoreCase) &&
          Regex.IsMatch(s, "(?:^|;)CHLORSTAT=[0-9a-f]+;", RegexOptions.IgnoreCase) &&
          s.Contains("CHLORTARG=");
    }
    /// <summary>
    /// Collects text for up to six seconds. Once it begins with "connected" it sends "up;\r" once,
    /// and returns when the text then holds the required fields. A closed stream, other I/O errors,
    /// over 65536 characters or the deadline raise IOException. The 500 ms read timeout lets the
    /// deadline be checked between reads.
    /// </summary>
    public static void Verify(TcpClient c) {
        NetworkStream n = c.GetStream();
        n.ReadTimeout = 500;
        n.WriteTimeout = 2000;
        var buffer = new StringBuilder();
        var data = new byte[4096];
        bool sent = false;
        DateTime end = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < end) {
            try {
                int got = n.Read(data, 0, data.Length);
                if (got == 0) {
                    throw new IOException("The unit closed the connection.");
                }
                buffer.Append(Encoding.ASCII.GetString(data, 0, got));
            } catch (IOException error) {
                var socket = error.InnerException as SocketException;
                // Only read timeouts, which Mono reports as WouldBlock, are retried; other I/O
                // errors and a closed connection abort the check.
                if (socket == null || (socket.SocketErrorCode != SocketError.TimedOut && socket.SocketErrorCode != SocketError.WouldBlock)) {
                    throw;
                }
            }
            string seen = buffer.ToString();
            // The ordinal check means "connected" must be the very first text received.
            if (!sent && seen.StartsWith("connected", StringComparison.Ordinal)) {
                byte[] cancel = Encoding.ASCII.GetBytes("up;\r");
                n.Write(cancel, 0, cancel.Length);
                sent = true;
            }
            if (sent && Fields(seen)) {
                return;
            }
            if (buffer.Length > 65536) {
                throw new IOException("Unrecognised response from device.");
            }
        }
        throw new IOException("Could not verify a Pool Lab controller at this address. Close other Pool Lab connections and try again.");
    }
    public static List<Device> Scan(Action<string> log) {
        var hosts = new HashSet<string>();
        foreach (UnicastIPAddressInformation a in Interfaces()) {
            byte[] local = a.Address.GetAddressBytes(), mask = a.IPv4Mask.GetAddressBytes();
            uint ip = ToUInt(local), m = ToUInt(mask), net = ip & m;
            for (int last = 1; last < 255; last++) {
                local[3] = (byte)last;
                uint cand = ToUInt(local);
                if ((cand & m) == net && cand != ip && cand != (net | ~m)) {
                    hosts.Add(new IPAddress(local).ToString());
                }
            }
        }
        var devices = new List<Device>();
        int done = 0;
        // Expected network failures are swallowed, so dead addresses only count toward progress.
        // The counter is atomic and the list locked because sixteen threads share them.
        Action<string> probe = ip => {
            try {
                using (TcpClient c = Connect(ip, 450)) {
                    Verify(c);
                    lock (devices) {
                        devices.Add(new Device { Name = "Pool Lab (verified)", Address = ip });
                    }
                }
            } catch (SocketException) { } catch (IOException) { } catch (TimeoutException) { }
            int count = Interlocked.Increment(ref done);
            if (count % 32 == 0) {
                log("Checked " + count + " of " + hosts.Count + " local addresses...");
            }
        };
        // The probes run on threads of their own: under Mono a connect completes on a pool thread,
        // which probes blocking pool threads would hold off until their connects time out.
        var queue = new Queue<string>(hosts);
        var workers = new List<Thread>();
        for (int i = 0; i < 16; i++) {
            workers.Add(new Thread(() => {
                for (;;) {
                    string ip;
                    lock (queue) {
                        if (queue.Count == 0) {
                            return;
                        }
                        ip = queue.Dequeue();
                    }
                    probe(ip);
                }
            }));
            workers[i].Start();
        }
        workers.ForEach(worker => worker.Join());
        return devices;
    }
    static uint ToUInt(byte[] b) { return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
}

public static class Program {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}

public sealed class MainForm : Form {
    readonly ListBox list = new ListBox();
    readonly TextBox address = new TextBox();
    readonly TextBox output = new TextBox();
    public MainForm() {
        Text = "Recovery";
        Width = 600;
        Height = 460;
        var discover = new Button { Text = "Discover", Left = 8, Top = 8, Width = 90 };
        var scan = new Button { Text = "Scan", Left = 104, Top = 8, Width = 90 };
        var connect = new Button { Text = "Connect", Left = 490, Top = 8, Width = 90 };
        address.SetBounds(200, 10, 284, 24);
        list.SetBounds(8, 40, 572, 150);
        output.Multiline = true;
        output.ReadOnly = true;
        output.ScrollBars = ScrollBars.Vertical;
        output.SetBounds(8, 196, 572, 220);
        discover.Click += (s, e) => Search(Network.Discover);
        scan.Click += (s, e) => Search(Network.Scan);
        connect.Click += (s, e) => {
            // The text is read here on the UI thread, because the job runs on a pool thread where
            // controls are not touched.
            string ip = address.Text.Trim();
            Run(() => {
                using (TcpClient c = Network.Connect(ip, 5000)) {
                    Network.Verify(c);
                }
                Log("Verified the unit at " + ip + ".");
            });
        };
        list.SelectedIndexChanged += (s, e) => {
            var device = list.SelectedItem as Device;
            if (device != null) {
                address.Text = device.Address;
            }
        };
        Controls.AddRange(new Control[] { discover, scan, address, connect, list, output });
    }
    // Jobs log from worker threads, so lines reach the box on the UI thread.
    void Log(string line) {
        BeginInvoke((Action)(() => output.AppendText(line + Environment.NewLine)));
    }
    // Jobs run off the UI thread, and any error they throw becomes a log line instead of closing
    // the window.
    void Run(Action job) {
        Task.Run(() => {
            try {
                job();
            } catch (Exception error) {
                Log(error.Message);
            }
        });
    }
    /// <summary>
    /// Runs find off the UI thread with Log as its progress callback, then replaces the list's
    /// items on the UI thread. If find throws, its message is logged and the list stays unchanged.
    /// </summary>
    void Search(Func<Action<string>, List<Device>> find) {
        Run(() => {
            List<Device> devices = find(Log);
            Log("Found " + devices.Count + " device(s).");
            BeginInvoke((Action)(() => {
                list.Items.Clear();
                list.Items.AddRange(devices.ToArray());
            }));
        });
    }
}

}
