// Stand-in for AVAIL.NamedPipe's NamedPipeServer: a named-pipe server over System.IO.Pipes accepting several clients
// (a new server stream instance after each connection); messages are framed as PipeFraming.cs describes.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace AVAIL.NamedPipe
{
    /// <summary>
    /// Listens on a pipe name, raises events for clients and their messages, and pushes messages to every client.
    /// </summary>
    public class NamedPipeServer<T> where T : class
    {
        private readonly string mPipeName;
        private readonly List<NamedPipeConnection<T, T>> mConnections = new List<NamedPipeConnection<T, T>>();
        private NamedPipeServerStream mListening;
        private Thread mListenThread;
        private volatile bool mRunning;
        private int mNextId;

        public event ConnectionEventHandler<T, T> ClientConnected;

        public event ConnectionEventHandler<T, T> ClientDisconnected;

        public event ConnectionMessageEventHandler<T, T> ClientMessage;

        public event PipeExceptionEventHandler Error;

        public NamedPipeServer(string pipeName)
        {
            mPipeName = pipeName;
        }

        public void Start()
        {
            if (mRunning)
            {
                return;
            }

            mRunning = true;
            mListenThread = new Thread(ListenLoop) { IsBackground = true, Name = "NamedPipeServer " + mPipeName };
            mListenThread.Start();
        }

        public void Stop()
        {
            mRunning = false;

            NamedPipeServerStream listening = Interlocked.Exchange(ref mListening, null);
            listening?.Dispose();

            // A waiting accept is released by a connection of our own, which the listen loop then drops.
            try
            {
                using (NamedPipeClientStream wake = new NamedPipeClientStream(".", mPipeName, PipeDirection.InOut))
                {
                    wake.Connect(200);
                }
            }
            catch (Exception)
            {
            }

            foreach (NamedPipeConnection<T, T> connection in Snapshot())
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Sends the message to every connected client.
        /// </summary>
        public void PushMessage(T message)
        {
            foreach (NamedPipeConnection<T, T> connection in Snapshot())
            {
                connection.PushMessage(message);
            }
        }

        private List<NamedPipeConnection<T, T>> Snapshot()
        {
            lock (mConnections)
            {
                return new List<NamedPipeConnection<T, T>>(mConnections);
            }
        }

        private void ListenLoop()
        {
            while (mRunning)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    stream = new NamedPipeServerStream(mPipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    mListening = stream;
                    stream.WaitForConnection();
                    mListening = null;

                    if (!mRunning)
                    {
                        stream.Dispose();
                        break;
                    }

                    NamedPipeConnection<T, T> connection = new NamedPipeConnection<T, T>(Interlocked.Increment(ref mNextId), stream);
                    connection.ReceiveMessage += (c, message) => ClientMessage?.Invoke(c, message);
                    connection.Error += OnError;
                    connection.Disconnected += OnDisconnected;

                    lock (mConnections)
                    {
                        mConnections.Add(connection);
                    }

                    ClientConnected?.Invoke(connection);
                    connection.Open();
                }
                catch (Exception e)
                {
                    mListening = null;
                    stream?.Dispose();
                    if (mRunning)
                    {
                        OnError(e);
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private void OnDisconnected(NamedPipeConnection<T, T> connection)
        {
            lock (mConnections)
            {
                mConnections.Remove(connection);
            }

            ClientDisconnected?.Invoke(connection);
        }

        private void OnError(Exception exception)
        {
            Error?.Invoke(exception);
        }
    }
}
