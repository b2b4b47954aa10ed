/*
 * Tests that the app's service registrations all resolve and that the built app, run as a child
 * process, signs in, runs a job left pending from an earlier run, and exits cleanly once its
 * standard input is closed. The child is steered only through environment variables, so its
 * config, data and named-pipe folders all sit under one test folder, apart from this process's.
 * The child is pointed at a copy of the server's JSON data file, and the test watches its progress
 * by polling that copy rather than by talking to the child.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Avail.WebAPI.SDK.Server;
using Hydrogen.Net.App;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services.Factories;
using Hydrogen.Net.Services.Indexing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// The start composes the services, starts the self-running parts, signs in and stops
    /// when its standard input closes.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void EveryRegisteredServiceResolves()
        {
            var provider = TestHost.Provider;
            // A fresh collection is built with AddAvail only to list the registered service types;
            // each is resolved from the shared provider, so a registration whose dependencies
            // cannot be built fails here. GetServices returns every registration of a type, so
            // duplicate registrations are each checked.
            foreach (var descriptor in new ServiceCollection().AddAvail())
            {
                Assert.All(provider.GetServices(descriptor.ServiceType), Assert.NotNull);
            }
        }

        [Fact]
        public void StartRunsAJobPendingAtStartAfterTheSignInAndStopsWhenInputCloses()
        {
            // PathOf creates TestHost.Root/start and returns a file path inside it; only the
            // folder is used, not the leaf "x".
            var root = Path.GetDirectoryName(TestHost.PathOf("start", "x"));
            // The child starts with a remembered sign-in of the test user (its avail.db) and a job
            // left pending in its IndexJobs.json.
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The remembered sign-in is made while XDG_CONFIG_HOME points at the child's config
            // folder, so it is stored where the child will look for it. The earlier value is put
            // back right after, so the rest of this process keeps its own config.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            var remembered = LoginServiceFactory.GetLoginService().LoginAsync(TestHost.EMAIL, TestHost.Secure(TestHost.PASSWORD), true).GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // This process signs in again after the variable is restored, so its own session does
            // not depend on the login made for the child.
            TestHost.SignIn();
            Assert.True(Program.IsSuccess(remembered));
            // The channel grants Read and IndexContent, so the job may index into it. The random
            // suffix keeps the name apart from every other channel in the shared store.
            var channelId = TestHost.AddChannel("Start " + Guid.NewGuid().ToString("N"), "Read", "IndexContent");
            var files = Path.Combine(root, "files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "p.txt"), "pending");
            // The job scans only the folder holding p.txt. Its SequenceId is looked for in
            // syncSequences at the end, to show the job ran to its end.
            var job = new IndexJob { DestinationChannel = new Channel { Id = channelId }, SourceToScan = { files }, ContentThreshold = 100, SequenceId = Guid.NewGuid() };
            Directory.CreateDirectory(Path.Combine(root, "data", "AVAIL"));
            // The job state is written where the child reads it: AVAIL/IndexJobs.json under the
            // XDG_DATA_HOME it is given below.
            File.WriteAllText(Path.Combine(root, "data", "AVAIL", "IndexJobs.json"), JsonConvert.SerializeObject(new IndexJobState { PendingIndexJobs = { job } }));
            var server = Path.Combine(root, "server.json");
            // The copy carries the test user and the new channel. The child writes its changes to
            // this copy, which is the file the test polls.
            File.Copy(ServerStore.DataFile, server);

            // The built executable runs under mono from this test's output folder. Standard input
            // is redirected because closing it is the signal to stop, and standard output is
            // redirected so its status lines can be checked.
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hydrogen.Net.App.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
            info.EnvironmentVariables["PROGRAMDATA"] = root;
            info.EnvironmentVariables["AVAIL_SERVER_DATA"] = server;
            // Under Mono a named pipe is a socket file in TMPDIR: a folder of its own keeps the
            // child's plug-in pipe apart from the one of this test process.
            info.EnvironmentVariables["TMPDIR"] = root;

            using (var process = Process.Start(info))
            {
                // Reading all output asynchronously from the start keeps the child from blocking
                // on a full pipe while the test polls.
                var output = process.StandardOutput.ReadToEndAsync();
                Func<JToken> data = () => JObject.Parse(File.ReadAllText(server));
                // The data file is read again on each poll, for up to 60 seconds, until some
                // content item lists the new channel, which only happens once the pending job has
                // indexed p.txt.
                Assert.True(SpinWait.SpinUntil(() => data()["content"].Any(c => c["channelIds"].Values<string>().Contains(channelId.ToString())), 60000),
                    "the pending job did not run");
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                // Splitting on '\n' and trimming also drops any '\r', so the checks work with
                // either line ending.
                var lines = output.Result.Split('\n').Select(l => l.Trim()).ToList();
                Assert.Contains("signed in: yes", lines);
                Assert.Contains("started: plug-in pipe server", lines);
                Assert.Contains("started: hashing service", lines);
                // The last non-empty line must be "stopped": nothing is printed after the shutdown
                // message.
                Assert.Equal("stopped", lines.Last(l => l.Length > 0));
                Assert.Contains(data()["syncSequences"], s => (Guid)s["sequenceId"] == job.SequenceId);
            }
        }
    }
}
