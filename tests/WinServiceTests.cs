using System;
using System.Diagnostics;
using System.IO;
using PriviTro;
using Xunit;

namespace Tests
{
    // WinService through the sc stand-in (stubs/sc, on PATH with its state in SC_STUB_DIR by test.sh).
    public class WinServiceTests
    {
        [Fact]
        public void ServicesAreInstalledStartedAndRemovedAndProcessesKilledByName()
        {
            string name = "harbor-test-" + Guid.NewGuid().ToString("N");
            Assert.True(WinService.InstallService(name, "/opt/vnc/winvnc.exe"));
            Assert.Equal("binpath=/opt/vnc/winvnc.exe\nstate=STOPPED\n", UtilityHarness.ScService(name));
            Assert.False(WinService.InstallService(name, "/opt/vnc/winvnc.exe"));
            Assert.True(WinService.StartService(name));
            Assert.Contains("state=RUNNING", UtilityHarness.ScService(name));
            Assert.True(WinService.RemoveService(name));
            Assert.Null(UtilityHarness.ScService(name));
            Assert.False(WinService.StartService(name));

            string exe = Path.Combine(Path.GetTempPath(), "harborkilltest");
            File.Copy("/bin/sleep", exe, true);
            Process p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            Assert.True(WinService.KillProcess("harborkilltest", true));
            Assert.True(p.HasExited);
            File.Delete(exe);
        }
    }
}
