using System;
using System.IO;
using System.Threading;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Hydrogen.Net.App
{
    /// <summary>
    /// The start of the service layer, as the desktop program composes it: starts the parts that
    /// run by themselves, signs in, and runs until standard input closes or the process is asked
    /// to stop.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var provider = Compose();
            // The parts are created before the sign-in: the index queue holds restored jobs back
            // while there is no access token, and each part subscribes to the event below.
            Start(provider);
            var status = SignIn(provider);
            Console.WriteLine("signed in: " + (IsSuccess(status) ? "yes" : "no (" + status + ")"));
            if (IsSuccess(status))
            {
                EventAggregator.GetEvent<AuthenticationStatusChangeEvent>().Publish(new AuthenticationStatusChangeEventArgs());
            }
            // Started after the sign-in: it sends the hashes of abandoned jobs to the server at once.
            var hashing = StartHashing(provider);

            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                new Thread(() => { Console.In.ReadToEnd(); stop.Set(); }) { IsBackground = true }.Start();
                stop.Wait();
            }

            Stop(hashing);
            Console.WriteLine("stopped");
            // Mono's message-queue provider keeps its broker connection on foreground threads,
            // which would keep the process alive after Main returns.
            Environment.Exit(0);
            return 0;
        }

        public static ServiceProvider Compose()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROGRAMDATA")))
            {
                Environment.SetEnvironmentVariable("PROGRAMDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            return new ServiceCollection().AddAvail().BuildServiceProvider();
        }

        public static ICallStatus SignIn(IServiceProvider provider)
        {
            return provider.GetRequiredService<ILoginService>().PersistentLoginCheckAsync().GetAwaiter().GetResult();
        }

        public static void Start(IServiceProvider provider)
        {
            provider.GetRequiredService<ThumbnailService>();
            Console.WriteLine("started: thumbnail loopback");
            provider.GetRequiredService<IJobQueueManager>();
            Console.WriteLine("started: cloud job queue");
            provider.GetRequiredService<IIndexContentService>();
            Console.WriteLine("started: index content service");
            provider.GetRequiredService<IPluginService>();
            Console.WriteLine("started: plug-in pipe server");
            ((ScanService)provider.GetRequiredService<IScanService>()).Init();
            Console.WriteLine("started: scan service");
        }

        public static HashingService StartHashing(IServiceProvider provider)
        {
            var hashing = provider.GetRequiredService<HashingService>();
            hashing.Start();
            Console.WriteLine("started: hashing service");
            return hashing;
        }

        public static void Stop(HashingService hashing)
        {
            EventAggregator.GetEvent<ApplicationExitingEvent>().Publish(new ApplicationExitingEventArgs());
            hashing.Stop();
        }

        public static bool IsSuccess(ICallStatus status)
        {
            return (status as CallStatus)?.IsSuccess == true;
        }
    }
}
