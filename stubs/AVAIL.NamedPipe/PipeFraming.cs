// Stand-in for the named-pipe library AVAIL.NamedPipe (a NamedPipeWrapper-style server), over System.IO.Pipes.
//
// Wire format (both directions): each message is a 4-byte little-endian signed length N followed by N bytes of
// UTF-8 text. A client opens `new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous)`,
// connects, then writes and reads frames with PipeFraming.Write / PipeFraming.Read (or the same bytes by hand).
using System;
using System.IO;
using System.Text;

namespace AVAIL.NamedPipe
{
    /// <summary>
    /// Reads and writes one whole message (length-prefixed UTF-8) on a pipe stream.
    /// </summary>
    public static class PipeFraming
    {
        public static void Write(Stream stream, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message ?? string.Empty);
            byte[] frame = new byte[4 + body.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, frame, 0, 4);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Returns the next message, or null when the other end closed the pipe.
        /// </summary>
        public static string Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            if (header == null)
            {
                return null;
            }

            int length = BitConverter.ToInt32(header, 0);
            if (length < 0)
            {
                throw new InvalidDataException("Negative message length on the pipe.");
            }

            byte[] body = ReadExactly(stream, length);
            if (body == null)
            {
                return null;
            }

            return Encoding.UTF8.GetString(body);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }
    }
}
