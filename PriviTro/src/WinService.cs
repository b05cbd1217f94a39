using System;
using System.Diagnostics;

namespace PriviTro {

    /*********************************************************************************************/

    // Windows service control through sc (create, start, stop, delete) and killing processes by name.
    // Failures are returned as false, never thrown.
    public static class WinService {

        public static bool KillProcess(string name, bool waitForExit) {
            bool ok = true;
            foreach (Process p in Process.GetProcessesByName(name)) {
                try {
                    p.Kill();
                    if (waitForExit) p.WaitForExit(5000);
                } catch (Exception) {
                    ok = false;
                }
            }
            return ok;
        }

        public static bool InstallService(string name, string exePath) {
            return Sc("create \"" + name + "\" binPath= \"" + exePath + "\" start= demand");
        }

        public static bool StartService(string name) {
            return Sc("start \"" + name + "\"");
        }

        public static bool RemoveService(string name) {
            Sc("stop \"" + name + "\"");
            return Sc("delete \"" + name + "\"");
        }

        private static bool Sc(string arguments) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo("sc", arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi)) {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            } catch (Exception) {
                return false;
            }
        }
    }
}
