// Stand-in for the controller unit, which is a device that is not here: it answers the multicast
// DNS questions and the TCP status command that the program sends, from values of its own.
// Usage: mono Unit.exe ADDRESS MAC, e.g. 10.77.0.2 02:00:00:a1:b2:c3
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

static class Unit {
    static IPAddress address;
    static string service, host;
    // The status that the unit reports to "up;".
    static int flags = 0x1c, chlorine = 0x2a;
    static double target = 1.5;

    static void Main(string[] args) {
        address = IPAddress.Parse(args[0]);
        string mac = args[1].ToLowerInvariant();
        service = mac + "._http._tcp.local";
        host = "unit-" + mac.Replace(":", String.Empty).Substring(6) + ".local";
        new Thread(Answer) { IsBackground = true }.Start();
        var listener = new TcpListener(address, 8080);
        listener.Start();
        // One client at a time, as the unit serves.
        for (;;) {
            using (TcpClient client = listener.AcceptTcpClient()) {
                Serve(client.GetStream());
            }
        }
    }

    static void Serve(NetworkStream n) {
        try {
            Write(n, "connected\r\n");
            var text = new StringBuilder();
            var data = new byte[1024];
            int got, end;
            while ((got = n.Read(data, 0, data.Length)) > 0) {
                text.Append(Encoding.ASCII.GetString(data, 0, got));
                while ((end = text.ToString().IndexOf(';')) >= 0) {
                    string command = text.ToString(0, end).Trim();
                    text.Remove(0, end + 1);
                    if (command == "up") {
                        Write(n, "FG1=" + flags.ToString("x") + ";CHLORSTAT=" + chlorine.ToString("x") + ";CHLORTARG=" +
                          target.ToString(CultureInfo.InvariantCulture) + ";");
                    }
                }
            }
        } catch (IOException) { }
    }

    static void Write(NetworkStream n, string s) {
        byte[] b = Encoding.ASCII.GetBytes(s);
        n.Write(b, 0, b.Length);
    }

    static void Answer() {
        var group = IPAddress.Parse("224.0.0.251");
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Bound to the group, so a unicast reply meant for the program's port 5353 never lands here.
        socket.Bind(new IPEndPoint(group, 5353));
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, address));
        var b = new byte[9000];
        for (;;) {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int got = socket.ReceiveFrom(b, ref from);
            // Responses, and queries without exactly one question, are not answered.
            if (got < 12 || (b[2] & 128) != 0 || b[4] != 0 || b[5] != 1) {
                continue;
            }
            var labels = new List<string>();
            int p = 12;
            while (p < got && b[p] != 0 && b[p] < 64 && p + 1 + b[p] <= got) {
                labels.Add(Encoding.ASCII.GetString(b, p + 1, b[p]));
                p += 1 + b[p];
            }
            if (p + 5 > got || b[p] != 0) {
                continue;
            }
            string name = String.Join(".", labels).ToLowerInvariant();
            int type = b[p + 1] * 256 + b[p + 2];
            byte[] data;
            if (type == 12 && name == "_http._tcp.local") {
                data = Name(service);
            } else if (type == 33 && name == service) {
                var srv = new List<byte> { 0, 0, 0, 0, 8080 >> 8, 8080 & 255 };
                srv.AddRange(Name(host));
                data = srv.ToArray();
            } else if (type == 1 && name == host) {
                data = address.GetAddressBytes();
            } else {
                continue;
            }
            // Header: ID 0, response and authoritative flags, one answer, then the record: class
            // IN and a TTL of 120 seconds.
            var reply = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
            reply.AddRange(Name(name));
            reply.AddRange(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length });
            reply.AddRange(data);
            socket.SendTo(reply.ToArray(), from);
        }
    }

    static byte[] Name(string name) {
        var b = new List<byte>();
        foreach (string label in name.Split('.')) {
            b.Add((byte)label.Length);
            b.AddRange(Encoding.ASCII.GetBytes(label));
        }
        b.Add(0);
        return b.ToArray();
    }
}
