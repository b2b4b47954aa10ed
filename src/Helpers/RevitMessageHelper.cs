using Hydrogen.Net.Stubs.CadHost;

namespace Hydrogen.Net.Helpers
{
    /// <summary>
    /// Finds the CAD host program and tells its window that a plug-in message waits on the pipe.
    /// </summary>
    public static class RevitMessageHelper
    {
        private const string PLUGIN_MESSAGE = "AvailPluginMessage";

        public static bool IsRevitOpen()
        {
            return CadHostStub.IsRunning();
        }

        public static void SendRevitWindowMessage()
        {
            CadHostStub.SendWindowMessage(PLUGIN_MESSAGE);
        }
    }
}
