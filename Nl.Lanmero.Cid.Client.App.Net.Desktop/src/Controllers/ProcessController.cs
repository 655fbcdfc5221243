namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Text;
    using System.Threading;
    using Caliburn.Micro;

    /// <summary>
    /// Keeps one running instance per settings Id: the first instance owns a named mutex and listens
    /// on a named pipe; a later instance hands its full command line (executable at index 0) over that
    /// pipe and exits.
    /// </summary>
    public class ProcessController : IProcessController
    {
        private const int ConnectTimeoutMilliseconds = 3000;

        private readonly string _pipeName;
        private readonly Mutex _mutex;
        private readonly object _lock = new object();
        private NamedPipeServerStream _server;
        private bool _disposed;

        public event ArgumentsReceivedEventHandler ArgumentsReceived;

        public ProcessController(Guid id)
        {
            _pipeName = "Nl.Lanmero.Cid.Client.App.Net.Desktop-" + id.ToString("N");
            _mutex = new Mutex(true, @"Local\" + _pipeName, out var createdNew);
            IsFirstInstance = createdNew;
        }

        public bool IsFirstInstance { get; }

        public bool PassArgumentsToFirstInstance(string[] arguments)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeoutMilliseconds);
                    using (var writer = new BinaryWriter(client, Encoding.UTF8))
                    {
                        writer.Write(arguments.Length);
                        foreach (var argument in arguments)
                        {
                            writer.Write(argument ?? string.Empty);
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // No first instance listening (it may just have exited).
                return false;
            }
        }

        public void ListenForArgumentsFromSuccessiveInstances()
        {
            new Thread(Listen) { IsBackground = true, Name = "ProcessController" }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                NamedPipeServerStream server;
                lock (_lock)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    server = _server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1);
                }

                string[] arguments;
                try
                {
                    server.WaitForConnection();
                    using (var reader = new BinaryReader(server, Encoding.UTF8))
                    {
                        var count = reader.ReadInt32();
                        var received = new List<string>();
                        for (var i = 0; i < count; i++)
                        {
                            received.Add(reader.ReadString());
                        }

                        arguments = received.ToArray();
                    }
                }
                catch (Exception)
                {
                    // Disposed while waiting, or a sender that broke off: wait for the next one.
                    server.Dispose();
                    continue;
                }

                // The handler shows views, so it runs on the UI thread.
                Execute.BeginOnUIThread(() =>
                    ArgumentsReceived?.Invoke(this, new ArgumentsReceivedEventArguments { Args = arguments }));
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _server?.Dispose();
            }

            try
            {
                if (IsFirstInstance)
                {
                    _mutex.ReleaseMutex();
                }
            }
            catch (ApplicationException)
            {
                // Released from a thread that does not own it; closing the handle below frees it.
            }

            _mutex.Dispose();
        }
    }
}
