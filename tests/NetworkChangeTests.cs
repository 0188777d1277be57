using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Tests.Support;
using Xunit;

namespace Tests;

/// <summary>Trusted-network suspend and resume, IP change and sleep detection (DeviceNetworkLogic, TimingMonitor).</summary>
public class NetworkChangeTests
{
    private readonly Net _net = new();
    private readonly SiteStatusProvider _sites;
    private readonly DeviceNetworkLogic _logic;
    private readonly List<string> _events = new();

    public NetworkChangeTests()
    {
        var tokens = new TokenProvider();
        _sites = new SiteStatusProvider(tokens, new CertificateProvider(null, tokens));
        tokens.AuthorizationData = new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example." };
        _logic = new DeviceNetworkLogic(tokens, _sites, _net);
        _logic.OnSuspend += () => _events.Add("suspend");
        _logic.OnResume += () => _events.Add("resume");
        _logic.OnIpAddressChange += () => _events.Add("ip");
        _logic.Initialize();
    }

    [Fact]
    public void TrustedNetworkSuspendsAndResumesTheSession()
    {
        var t = new Time(1000);
        _net.Suffixes = ["CORP.example"];
        _logic.Process(t);
        _sites.Suspended = true;
        _net.Suffixes = ["home.example"];
        _logic.Process(t + 29);
        Assert.Equal(["suspend"], _events);
        _logic.Process(t + 30);
        Assert.Equal(["suspend", "resume"], _events);
        _logic.Process(t + 60);
        _logic.Dispose();
        Assert.Equal(["suspend", "resume"], _events);
    }

    [Theory]
    [InlineData("10.1.0.6", true)]
    [InlineData("2001:db8::6", true)]
    [InlineData("", false)]
    [InlineData("127.0.0.1,169.254.1.1,224.0.0.1,fe80::1,::1", false)]
    [InlineData("10.1.0.5,fe80::1", false)]
    public void AddressChangeIsReportedForValidAddressesOnly(string after, bool reported)
    {
        _logic.Process(new Time(1000));
        _net.Addresses = after.Split(',', StringSplitOptions.RemoveEmptyEntries);
        _logic.Process(new Time(1030));
        Assert.Equal(reported, _events.Contains("ip"));
    }

    [Fact]
    public void ChecksPauseWhileSuspendedByTheUserAndResetTimeoutChecksSoon()
    {
        _logic.Process(new Time(1000));
        _sites.Suspended = true;
        _net.Addresses = ["10.1.0.6"];
        _logic.Process(new Time(1030));
        Assert.Empty(_events);
        _sites.Suspended = false;
        _logic.ResetTimeout();
        _logic.Process(new Time(1031));
        Assert.Empty(_events);
        _logic.Process(new Time(1034));
        Assert.Equal(["ip"], _events);
    }

    /// <summary>The client's own provider: the session starts from this machine's addresses.</summary>
    [Fact]
    public async Task SessionStartsFromThisMachinesAddresses()
    {
        using var h = new ClientHarness();
        await h.SignInAsync();
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
        Assert.Matches($"Initial network: .*, {Regex.Escape(address.ToString())}\\)",
            File.ReadAllText(Path.Combine(h.DataDirectory, "logs", "application", "application.log")));
    }

    /// <summary>TimingMonitor: a gap between wake-ups beyond interval + buffer is sleep (also a clock jump forward), and stays detected.</summary>
    [Theory]
    [InlineData(12, false)]
    [InlineData(20, true)]
    [InlineData(-60000, false)]
    public async Task SleepIsDetectedFromTheClockGap(int stepMillis, bool detected)
    {
        using var monitor = new TimingMonitor(10, 5, new SteppingClock(stepMillis));
        Assert.Throws<ThreadStateException>(() => monitor.SleepDetected());
        monitor.Start();
        await Task.Delay(300);
        Assert.Equal(detected, monitor.SleepDetected());
    }

    private sealed class SteppingClock(int stepMillis) : ITimeProvider
    {
        private DateTime _now = DateTime.UtcNow;
        public DateTime UtcNow => _now = _now.AddMilliseconds(stepMillis);
    }

    private sealed class Net : NullSystemInformationProvider, ISystemInformationProvider
    {
        public string[] Suffixes = [];
        public string[] Addresses = ["10.1.0.5"];
        public new IEnumerable<string> GetDnsSuffixes() => Suffixes;
        public new IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Addresses.Length == 0 ? [] : [new Adapter(Addresses)];
    }

    private sealed class Adapter(string[] addresses) : NetworkInterface
    {
        public override string Name => "test0";
        public override string Description => "Test adapter";
        public override OperationalStatus OperationalStatus => OperationalStatus.Up;
        public override IPInterfaceProperties GetIPProperties() => new Properties(addresses.Select(a => new Unicast1(IPAddress.Parse(a))).ToList());
    }

    private sealed class Properties(List<Unicast1> addresses) : IPInterfaceProperties
    {
        public override UnicastIPAddressInformationCollection UnicastAddresses => new Unicast(addresses);
        public override IPAddressInformationCollection AnycastAddresses => null;
        public override IPAddressCollection DhcpServerAddresses => null;
        public override IPAddressCollection DnsAddresses => null;
        public override string DnsSuffix => null;
        public override GatewayIPAddressInformationCollection GatewayAddresses => null;
        public override bool IsDnsEnabled => false;
        public override bool IsDynamicDnsEnabled => false;
        public override MulticastIPAddressInformationCollection MulticastAddresses => null;
        public override IPAddressCollection WinsServersAddresses => null;
        public override IPv4InterfaceProperties GetIPv4Properties() => null;
        public override IPv6InterfaceProperties GetIPv6Properties() => null;
    }

    private sealed class Unicast(List<Unicast1> addresses) : UnicastIPAddressInformationCollection
    {
        public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() => addresses.GetEnumerator();
    }

    private sealed class Unicast1(IPAddress address) : UnicastIPAddressInformation
    {
        public override IPAddress Address => address;
        public override bool IsDnsEligible => true;
        public override bool IsTransient => false;
        public override long AddressPreferredLifetime => 0;
        public override long AddressValidLifetime => 0;
        public override long DhcpLeaseLifetime => 0;
        public override DuplicateAddressDetectionState DuplicateAddressDetectionState => default;
        public override IPAddress IPv4Mask => null;
        public override PrefixOrigin PrefixOrigin => default;
        public override SuffixOrigin SuffixOrigin => default;
    }
}
