/*
 * Passes content between the library and the plug-in. Send and Drag take a channel or a palette
 * with the content, and DownloadComplete hands over a downloaded file. The Can methods answer
 * synchronously whether a send, drag, double click or finished download is handled, and
 * InterpretMessageCommand takes a raw message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AVAIL.Infrastructure.Models;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// The bridge to the CAD program's plug-in.
    /// </summary>
    public interface IPluginService
    {
        Task InterpretMessageCommand(string message);

        Task Send(IChannel channel, IEnumerable<IContent> content, bool isAuthor = false);

        Task Send(Palette palette, IEnumerable<IContent> content);

        /// <summary>
        /// Both arguments default to null, so a caller can ask without giving a channel or content.
        /// </summary>
        bool CanSend(IChannel channel = null, IEnumerable<IContent> content = null);

        Task Drag(IChannel channel, IEnumerable<IContent> content);

        Task Drag(Palette palette, IEnumerable<IContent> content);

        bool CanHandleDrag(IContent content);

        bool CanHandleDoubleClick(IContent content);

        Task DownloadComplete(IContent content, string file);

        bool CanHandleDownloadComplete(IContent content, string file);
    }
}
