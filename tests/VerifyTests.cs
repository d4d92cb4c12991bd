/*
 * Runs Network.Verify against a scripted peer on loopback. Peer starts a listener on a free port,
 * serves its single connection with the given script on a pool thread, and hands back a connected
 * client. The scripts act as a slow unit, a silent one and one that closes at once. Verify is
 * expected to wait out the delays but throw an IOException when no status comes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PoolLabRecovery;
using Xunit;

public class VerifyTests {
    // A client of a loopback listener whose one connection the script serves.
    static TcpClient Peer(Action<NetworkStream> script) {
        // Port 0 lets the system pick a free port. The listener is started before the client
        // connects, so the connection waits in the backlog until the task accepts it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() => {
            using (TcpClient c = listener.AcceptTcpClient()) {
                script(c.GetStream());
            }
            listener.Stop();
        });
        return new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
    }
    static void Send(NetworkStream n, string s) {
        byte[] b = Encoding.ASCII.GetBytes(s);
        n.Write(b, 0, b.Length);
    }
    // Reads until the text has come or the client closes.
    static void Drain(NetworkStream n, string until) {
        var text = new StringBuilder();
        var data = new byte[256];
        int got;
        // The text is checked before each read, so reading stops once it has come; Read returning
        // 0 means the client closed.
        while (!text.ToString().Contains(until) && (got = n.Read(data, 0, data.Length)) > 0) {
            text.Append(Encoding.ASCII.GetString(data, 0, got));
        }
    }

    [Fact]
    public void WaitsForASlowGreetingAndAnswer() {
        using (TcpClient c = Peer(n => {
            // The greeting comes after a second and the status 0.7 s after "up;", so Verify has to
            // wait out both. Draining for "never" keeps the connection open until the client is
            // disposed.
            Thread.Sleep(1000);
            Send(n, "connected\r\n");
            Drain(n, "up;");
            Thread.Sleep(700);
            Send(n, "FG1=1c;CHLORSTAT=2a;CHLORTARG=1.5;");
            Drain(n, "never");
        })) {
            Network.Verify(c);
        }
    }

    [Fact]
    public void FailsWhenThePeerIsSilentOrCloses() {
        using (TcpClient c = Peer(n => {
            // The greeting arrives, but no status ever follows.
            Send(n, "connected\r\n");
            Drain(n, "never");
        })) {
            Assert.StartsWith("Could not verify", Assert.Throws<IOException>(() => Network.Verify(c)).Message);
        }
        // This peer closes at once without a greeting.
        using (TcpClient c = Peer(n => { })) {
            Assert.Throws<IOException>(() => Network.Verify(c));
        }
    }
}
