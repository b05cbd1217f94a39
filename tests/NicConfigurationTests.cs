using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Tools;
using Xunit;

namespace Tests
{
    // Tools.NicConfiguration through the ORMi stand-in (stubs/ORMi), on this machine's loopback adapter.
    public class NicConfigurationTests
    {
        static string LoopbackAdapter(out string description)
        {
            string name = NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).Name;
            Assert.True(new NicConfiguration().GetNicDescriptionByName(name, out description));
            return name;
        }

        [Fact]
        public async Task AdaptersAreListedAndStaticAddressesSetThroughWmi()
        {
            var nic = new NicConfiguration();
            string name = LoopbackAdapter(out string description);
            Assert.Equal(description, nic.GetNetworkAdapterDescriptors()[name]);
            Assert.Equal("255.0.0.0", nic.GetIpAddressesOnAdapterByName(name)["127.0.0.1"]);
            Assert.True(nic.SetStaticAddresses(description, new[] { "127.0.0.1" }, new[] { "255.0.0.0" }), nic.errMsg);
            Assert.True(await nic.SetStaticAddressesAsync(description, new[] { "127.0.0.1", "127.0.1.1" }, new[] { "255.0.0.0", "255.255.255.0" }), nic.errMsg);
            Assert.True(nic.AddStaticAddress(description, "127.0.0.2", "255.255.255.255"), nic.errMsg);
            Assert.True(await nic.AddStaticAddressAsync(description, "127.0.0.3", "255.0.0.0"), nic.errMsg);
        }

        [Fact]
        public async Task WmiRefusalsAreReported()
        {
            var nic = new NicConfiguration();
            LoopbackAdapter(out string description);
            Assert.False(nic.SetStaticAddresses(description, new[] { "127.0.0.1", "127.0.0.2" }, new[] { "255.0.0.0" }));
            Assert.Equal("The Parameter is incorrect.", nic.errMsg);
            Assert.False(await nic.AddStaticAddressAsync("no such adapter", "127.0.0.2", "255.0.0.0"));
            Assert.Equal("No network interfaces found meeting the description provided.", nic.errMsg);
            Assert.False(await nic.SetStaticAddressesAsync(description, new[] { "127.0.0.256" }, new[] { "255.0.0.0" }));
            Assert.Equal("", nic.errMsg);
        }
    }
}
