using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Job 1: the start composes the services, starts the self-running parts and stops when its
    /// standard input closes.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void EveryRegisteredServiceResolves()
        {
            var provider = TestHost.Provider;
            foreach (var descriptor in new ServiceCollection().AddAvail())
            {
                Assert.All(provider.GetServices(descriptor.ServiceType), Assert.NotNull);
            }
        }

        [Fact]
        public void StartRunsItsPartsAndStopsWhenInputCloses()
        {
            var root = TestHost.PathOf("start", "x");
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hydrogen.Net.App.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.GetDirectoryName(root);
            info.EnvironmentVariables["PROGRAMDATA"] = Path.GetDirectoryName(root);
            info.EnvironmentVariables["AVAIL_SERVER_DATA"] = "";
            // Under Mono a named pipe is a socket file in TMPDIR: a folder of its own keeps the
            // child's plug-in pipe apart from the one of this test process.
            info.EnvironmentVariables["TMPDIR"] = Path.GetDirectoryName(root);

            using (var process = Process.Start(info))
            {
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                var lines = output.Split('\n').Select(l => l.Trim()).ToList();
                Assert.Contains("signed in: yes", lines);
                Assert.Contains("started: plug-in pipe server", lines);
                Assert.Contains("started: hashing service", lines);
                Assert.Equal("stopped", lines.Last(l => l.Length > 0));
            }
        }
    }
}
