using System.Linq;
using System.Net.Sockets;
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
}
