/*
 * Integration tests for the service host. One test starts LANProtector.exe under mono-service with
 * a file-backed Mono event log, waits for the listening notices, sends SIGTERM and checks the
 * closing notices and the event source. The other test checks the installer's settings. Count and
 * WaitUntil poll the event log folder that the first test inspects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using ServiceInstallation;
using Xunit;

namespace LANProtector.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceListensUnderMonoServiceAndClosesOnSigterm()
        {
            DirectoryInfo testOutput = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // If the test output is <root>/tests/bin/Debug/net462, four parents up is <root>, so
            // the service output is <root>/LANProtector/bin/Debug/net462.
            String serviceOutput = Path.Combine(testOutput.Parent.Parent.Parent.Parent.FullName, "LANProtector", "bin", testOutput.Parent.Name, testOutput.Name);
            String events = Path.Combine(Path.GetTempPath(), "LANProtector-events-" + Guid.NewGuid());
            String lockFile = events + ".lock";
            String listening = String.Format(WinpcapTests.Texts.GetString("BEGIN_LISTENING"), "lo");
            String closing = String.Format(WinpcapTests.Texts.GetString("CLOSING_DEVICE"), "lo");

            var start = new ProcessStartInfo("mono-service", String.Format("-d:{0} -l:{1} LANProtector.exe", serviceOutput, lockFile)) { UseShellExecute = false };
            // With local:<dir>, Mono's EventLog writes each entry as a file under <dir>/<log
            // name>, and Count reads those files.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + events;
            // mono-service daemonizes, so this wait ends when the launcher exits, not the service;
            // the lock file then gives the service pid.
            Process.Start(start).WaitForExit();
            // Winpcap.dll must be absent from the service folder, so the listening checks below
            // show that it resolves without that file.
            Assert.False(File.Exists(Path.Combine(serviceOutput, "Winpcap.dll")));
            // Waits up to 30 seconds for the lock file and for exactly two entries ending in the
            // lo listening text.
            WaitUntil(() => File.Exists(lockFile) && Count(events, listening) == 2);
            String pid = File.ReadAllText(lockFile).Trim();
            try
            {
                // On SIGTERM, mono-service stops the service, so OnStop disposes Core.WinPCap and
                // the closing notices are logged; the test then waits for the pid's /proc entry to
                // vanish.
                Process.Start("kill", "-TERM " + pid).WaitForExit();
                WaitUntil(() => !Directory.Exists("/proc/" + pid));
            }
            finally
            {
                // If the process outlived the wait, SIGKILL ends it so that no service keeps
                // running after the test.
                if (Directory.Exists("/proc/" + pid)) Process.Start("kill", "-KILL " + pid).WaitForExit();
            }
            Assert.Equal(2, Count(events, closing));
            // Each entry must carry the source that ProtectorService sets from
            // ServiceHost.ServerServiceName, expected here as LANProtectorServer.
            Assert.All(Directory.GetFiles(Path.Combine(events, "LANProtector")), entry => Assert.Contains("Source: LANProtectorServer", File.ReadAllText(entry)));
        }

        [Fact]
        public void InstallerHoldsTheServiceSettings()
        {
            var installer = new ServiceSetupInstaller();

            var processInstaller = Assert.IsType<ServiceProcessInstaller>(installer.Installers[0]);
            Assert.Equal(ServiceAccount.LocalSystem, processInstaller.Account);
            var serviceInstaller = Assert.IsType<ServiceInstaller>(installer.Installers[1]);
            Assert.Equal("LANProtectorService", serviceInstaller.ServiceName);
            Assert.Equal("AxiomCoders LANProtector Server", serviceInstaller.DisplayName);
            Assert.Equal("Protects Local Area Networks from unauthorized access", serviceInstaller.Description);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Version os = Environment.OSVersion.Version;
            // On OS version 5.0 an extra NM dependency is expected after NPF; elsewhere the list
            // is only EventLog and NPF, each with the empty entries as shown.
            String[] dependencies = os.Major == 5 && os.Minor == 0 ? new[] { "EventLog", "NPF", "", "NM", "" } : new[] { "EventLog", "NPF", "" };
            Assert.Equal(dependencies, serviceInstaller.ServicesDependedOn);
        }

        private static Int32 Count(String events, String message)
        {
            String log = Path.Combine(events, "LANProtector");
            if (!Directory.Exists(log)) return 0;
            // An entry matches when its text ends with the message after trailing NULs, newlines
            // and spaces are trimmed.
            return Directory.GetFiles(log).Count(entry => File.ReadAllText(entry).TrimEnd('\0', '\n', ' ').EndsWith(message));
        }

        private static void WaitUntil(Func<Boolean> condition)
        {
            // Polls every 100 ms and fails with "timed out" once 30 seconds pass without the
            // condition holding.
            for (DateTime end = DateTime.Now.AddSeconds(30); !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out");
        }
    }
}
