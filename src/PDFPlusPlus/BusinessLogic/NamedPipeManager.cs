using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PDFPlusPlus.BusinessLogic
{
    /// <summary>
    /// One message a connection over a named pipe: the server end raises ReceiveString with each
    /// message, the client end writes one.
    /// </summary>
    public class NamedPipeManager
    {
        private readonly string pipeName;
        private Thread serverThread;
        private volatile bool running;

        public event Action<string> ReceiveString;

        public NamedPipeManager(string name)
        {
            pipeName = name;
        }

        public void StartServer()
        {
            running = true;
            serverThread = new Thread(Serve) { IsBackground = true };
            serverThread.Start();
        }

        public void StopServer()
        {
            running = false;
            // A last connection wakes the server from its wait.
            Write("", 100);
        }

        private void Serve()
        {
            while (running)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
                    {
                        server.WaitForConnection();
                        string message = new StreamReader(server).ReadToEnd();
                        if (running)
                        {
                            ReceiveString?.Invoke(message);
                        }
                    }
                }
                catch (IOException)
                {
                    // A broken connection is dropped; the server waits for the next one.
                }
            }
        }

        /// <summary>
        /// Sends the message; false when no server takes it within the timeout.
        /// </summary>
        public bool Write(string message, int timeoutMs)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(timeoutMs);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.Write(message);
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                return false;
            }
        }
    }
}
