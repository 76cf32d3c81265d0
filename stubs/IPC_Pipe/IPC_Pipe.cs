// Stand-in for the outside named-pipe library IPC_Pipe (IPC_Pipe.Server.PipeServer,
// IPC_Pipe.Client.PipeClient, IPC_Pipe.Interfaces.*EventArgs), which is not shipped.
// Only the members the service and the desk application call, on System.IO.Pipes: each process
// listens on one name and sends to the other. Every SendMessage is framed with its length, so it
// arrives as one whole message at the other end.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using IPC_Pipe.Interfaces;

namespace IPC_Pipe.Interfaces
{
    public class ClientConnectedEventArgs : EventArgs
    {
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    internal static class PipeFrame
    {
        public static void Write(Stream stream, string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message ?? "");
            byte[] frame = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// Returns null when the other end has closed the pipe.
        /// </summary>
        public static string Read(Stream stream)
        {
            byte[] length = ReadExactly(stream, 4);
            if (length == null)
                return null;
            byte[] data = ReadExactly(stream, BitConverter.ToInt32(length, 0));
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}

namespace IPC_Pipe.Server
{
    /// <summary>
    /// Listens on one pipe name, takes one client at a time and, after it goes, the next.
    /// </summary>
    public class PipeServer
    {
        private readonly string _name;
        private Thread _thread;
        private NamedPipeServerStream _stream;
        private volatile bool _stopping;
        private readonly object _lock = new object();

        public PipeServer(string name)
        {
            _name = name;
        }

        public event EventHandler<ClientConnectedEventArgs> ClientConnectedEvent;
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnectedEvent;
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;

        public bool IsStarted { get; private set; }

        public void Start()
        {
            _stopping = false;
            _stream = CreateStream();
            _thread = new Thread(Listen) { IsBackground = true, Name = "PipeServer " + _name };
            IsStarted = true;
            _thread.Start();
        }

        public void Stop()
        {
            IsStarted = false;
            lock (_lock)
            {
                _stopping = true;
                try
                {
                    _stream?.Dispose();
                }
                catch (Exception)
                {
                    // the listening thread ends on its own
                }
            }
        }

        private NamedPipeServerStream CreateStream()
        {
            return new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        private void Listen()
        {
            while (!_stopping)
            {
                try
                {
                    NamedPipeServerStream stream;
                    // a stream made after Stop would hold the name for good
                    lock (_lock)
                    {
                        if (_stopping)
                            break;
                        stream = _stream ?? (_stream = CreateStream());
                    }
                    stream.WaitForConnection();
                    Raise(ClientConnectedEvent, new ClientConnectedEventArgs());

                    string message;
                    while (!_stopping && (message = PipeFrame.Read(stream)) != null)
                    {
                        Raise(MessageReceivedEvent, new MessageReceivedEventArgs(message));
                    }

                    if (!_stopping)
                        Raise(ClientDisconnectedEvent, new ClientDisconnectedEventArgs());
                }
                catch (Exception)
                {
                    if (!_stopping)
                        Thread.Sleep(100);
                }

                try
                {
                    _stream?.Dispose();
                }
                catch (Exception)
                {
                    // already closed
                }
                _stream = null;
            }
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception)
            {
                // a failing handler must not stop the server from receiving later messages
            }
        }
    }
}

namespace IPC_Pipe.Client
{
    /// <summary>
    /// Connects to the pipe name the other process listens on and sends whole messages to it.
    /// </summary>
    public class PipeClient
    {
        private readonly string _name;
        private NamedPipeClientStream _stream;
        private readonly object _lock = new object();

        public PipeClient(string name)
        {
            _name = name;
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// Connects within a few seconds; if no server listens, the client stays not started.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                try
                {
                    _stream = new NamedPipeClientStream(".", _name, PipeDirection.Out);
                    _stream.Connect(3000);
                    IsStarted = true;
                }
                catch (Exception)
                {
                    _stream?.Dispose();
                    _stream = null;
                    IsStarted = false;
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                IsStarted = false;
                _stream?.Dispose();
                _stream = null;
            }
        }

        public void SendMessage(string message)
        {
            lock (_lock)
            {
                try
                {
                    PipeFrame.Write(_stream, message);
                }
                catch (IOException)
                {
                    IsStarted = false;
                    _stream.Dispose();
                    _stream = null;
                    throw;
                }
            }
        }
    }
}
