using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using PoolLabRecovery;
using Xunit;

// The jobs as the window runs them, against the stand-in units of stubs/lan on 10.77.0.2 and
// 10.77.0.3. One class, so that they run one after another.
public class JobTests {
    // Outside stubs/lan this fails before anything is sent to a real network.
    static void InsideLan() {
        Assert.All(Network.Interfaces(), a => Assert.StartsWith("10.77.0.", a.Address.ToString()));
    }

    [Fact]
    public void DiscoverListsBothUnitsByName() {
        InsideLan();
        var devices = Network.Discover(line => { });
        Assert.Equal(new[] { "10.77.0.2", "10.77.0.3" }, devices.Select(d => d.Address));
        Assert.Matches("^[A-Z]+_A1B2C3$", devices[0].Name);
        Assert.Matches("^[A-Z]+_D4E5F6$", devices[1].Name);
        Assert.Equal(devices[0].Name.Split('_')[0], devices[1].Name.Split('_')[0]);
    }

    [Fact]
    public void ConnectVerifiesAUnitAndFailsWhereNoneListens() {
        InsideLan();
        using (TcpClient c = Network.Connect("10.77.0.2", 5000)) {
            Network.Verify(c);
        }
        Assert.Throws<SocketException>(() => Network.Connect("10.77.0.1", 5000));
    }

    // Scan as a process of its own, which, unlike the test host, an exception thrown on a pool
    // thread ends: the connects that Scan gave up on end some seconds after it returns.
    public static int Main(string[] args) {
        foreach (Device device in Network.Scan(line => { })) {
            Console.WriteLine(device.Address + " " + device.Name);
        }
        Thread.Sleep(4000);
        return 0;
    }

    [Fact]
    public void ScanListsBothUnitsAsVerified() {
        InsideLan();
        var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(JobTests).Assembly.CodeBase).LocalPath + "\"") {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (Process scan = Process.Start(start)) {
            var lines = scan.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l);
            scan.WaitForExit();
            Assert.Equal(0, scan.ExitCode);
            Assert.Equal(new[] { "10.77.0.2", "10.77.0.3" }, lines.Select(l => l.Split(' ')[0]));
            Assert.All(lines, l => Assert.EndsWith(" (verified)", l));
        }
    }
}
