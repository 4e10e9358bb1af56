/*
 * Runs a background listener on a named pipe that takes newline-separated messages from later
 * launches and hands each one to one of two callbacks. An activation line calls the activate
 * callback, and any other line that names an existing file goes to the file callback. The
 * constructor starts the loop at once, so the callbacks run on the listener's thread rather than
 * the caller's. Dispose only sets the cancellation flag, which the loop checks between connections
 * and after failures.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DiziPDFReader
{
    public class IpcServer : IDisposable
    {
        /// <summary>
        /// Program connects as a client under this same name, so the two must match exactly.
        /// </summary>
        public const string PipeName = "DiziPDFReader_IPC_SingleInstance";
        private CancellationTokenSource cts;
        private Action<string> onFileReceived;
        private Action onActivateRequested;

        public IpcServer(Action<string> fileReceived, Action activate)
        {
            this.onFileReceived = fileReceived;
            this.onActivateRequested = activate;
            this.cts = new CancellationTokenSource();
            Task.Factory.StartNew(ListenLoop, TaskCreationOptions.LongRunning);
        }

        private void ListenLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // A fresh server instance is built for each connection and disposed once that
                    // client closes, and then the loop builds the next one.
                    using (NamedPipeServerStream serverStream = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        serverStream.WaitForConnection();
                        using (StreamReader reader = new StreamReader(serverStream, Encoding.UTF8))
                        {
                            string line;
                            // Reads until the client closes its end, so one connection can deliver
                            // several lines; for example, two PDFs passed together give two calls
                            // to the file callback.
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (string.IsNullOrEmpty(line)) continue;

                                if (line == "__ACTIVATE__")
                                {
                                    if (onActivateRequested != null) onActivateRequested();
                                }
                                else
                                {
                                    // Lines that do not name an existing file are dropped without
                                    // notice.
                                    if (File.Exists(line))
                                    {
                                        if (onFileReceived != null) onFileReceived(line);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any pipe failure is retried after a short pause, unless disposal has already
                    // been requested.
                    if (cts.IsCancellationRequested) return;
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            try { cts.Cancel(); } catch {}
        }
    }
}
