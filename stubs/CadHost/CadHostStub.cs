// Stand-in for the CAD host program (the program the plug-in runs inside): tells whether the host is running and
// receives the window messages the application sends it.
// Settings: AVAIL_CAD_HOST_PROCESS names a process to look for (Process.GetProcessesByName, name without extension);
// CadHostStub.Present, when a test sets it, overrides the look-up. AVAIL_CAD_HOST_LOG, when set, names a file to which
// each received message is appended as one JSON line {"Time":"<ISO 8601>","Message":"..."}.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;

namespace Hydrogen.Net.Stubs.CadHost
{
    public class CadHostMessage
    {
        public DateTime Time { get; set; }

        public string Message { get; set; }
    }

    public static class CadHostStub
    {
        public const string PROCESS_SETTING = "AVAIL_CAD_HOST_PROCESS";
        public const string LOG_SETTING = "AVAIL_CAD_HOST_LOG";

        private static readonly List<CadHostMessage> mMessages = new List<CadHostMessage>();

        /// <summary>
        /// Set by a test to have the host present (true) or absent (false); null looks for the process.
        /// </summary>
        public static bool? Present { get; set; }

        /// <summary>
        /// The messages the host's window received, oldest first.
        /// </summary>
        public static IReadOnlyList<CadHostMessage> ReceivedMessages
        {
            get
            {
                lock (mMessages)
                {
                    return mMessages.ToArray();
                }
            }
        }

        public static bool IsRunning()
        {
            if (Present.HasValue)
            {
                return Present.Value;
            }

            string processName = Environment.GetEnvironmentVariable(PROCESS_SETTING);
            if (string.IsNullOrEmpty(processName))
            {
                return false;
            }

            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        /// <summary>
        /// Posts a message to the host's window; false (nothing received) when the host is not running.
        /// </summary>
        public static bool SendWindowMessage(string message)
        {
            if (!IsRunning())
            {
                return false;
            }

            CadHostMessage received = new CadHostMessage { Time = DateTime.Now, Message = message };
            lock (mMessages)
            {
                mMessages.Add(received);

                string logFile = Environment.GetEnvironmentVariable(LOG_SETTING);
                if (!string.IsNullOrEmpty(logFile))
                {
                    File.AppendAllText(logFile, JsonConvert.SerializeObject(received) + Environment.NewLine);
                }
            }
            return true;
        }

        public static void ClearMessages()
        {
            lock (mMessages)
            {
                mMessages.Clear();
            }
        }
    }
}
