// Stand-in for AVAIL.NamedPipe's NamedPipeConnection: one connected client of NamedPipeServer (framing: PipeFraming.cs).
using System;
using System.IO.Pipes;
using System.Threading;
using Newtonsoft.Json;

namespace AVAIL.NamedPipe
{
    public delegate void ConnectionEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection)
        where TRead : class where TWrite : class;

    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(NamedPipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class where TWrite : class;

    public delegate void PipeExceptionEventHandler(Exception exception);

    /// <summary>
    /// A client connected to the server's pipe; reads its messages on a background thread and writes pushed ones.
    /// </summary>
    public class NamedPipeConnection<TRead, TWrite>
        where TRead : class where TWrite : class
    {
        private readonly NamedPipeServerStream mStream;
        private readonly object mWriteLock = new object();
        private int mClosed;

        public string Name { get; }

        internal event ConnectionEventHandler<TRead, TWrite> Disconnected;

        internal event ConnectionMessageEventHandler<TRead, TWrite> ReceiveMessage;

        internal event PipeExceptionEventHandler Error;

        internal NamedPipeConnection(int id, NamedPipeServerStream stream)
        {
            Name = "Client " + id;
            mStream = stream;
        }

        internal void Open()
        {
            Thread reader = new Thread(ReadLoop) { IsBackground = true, Name = "NamedPipe " + Name };
            reader.Start();
        }

        public void PushMessage(TWrite message)
        {
            try
            {
                string text = message as string ?? JsonConvert.SerializeObject(message);
                lock (mWriteLock)
                {
                    PipeFraming.Write(mStream, text);
                }
            }
            catch (Exception e)
            {
                Error?.Invoke(e);
                Close();
            }
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref mClosed, 1) != 0)
            {
                return;
            }

            try
            {
                mStream.Dispose();
            }
            catch (Exception e)
            {
                Error?.Invoke(e);
            }

            Disconnected?.Invoke(this);
        }

        private void ReadLoop()
        {
            try
            {
                string text;
                while (mClosed == 0 && (text = PipeFraming.Read(mStream)) != null)
                {
                    TRead message = typeof(TRead) == typeof(string) ? (TRead)(object)text : JsonConvert.DeserializeObject<TRead>(text);
                    ReceiveMessage?.Invoke(this, message);
                }
            }
            catch (Exception e)
            {
                if (mClosed == 0)
                {
                    Error?.Invoke(e);
                }
            }

            Close();
        }
    }
}
