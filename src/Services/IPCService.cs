/*
 * Runs a named-pipe server on a background task that accepts one client at a time, reads one line
 * of text from each connection and raises MessageReceived with it. The static SendMessageAsync is
 * the client side: it connects, writes one line and reports whether that worked. StartServer must
 * be called before messages can arrive. StopServer cancels the listen loop and disposes the pipe
 * instance the loop is currently using, which is held in a field shared by both. Handlers run on
 * the listener's thread-pool thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Quavimex.Utilities;

namespace Quavimex.Services
{
    /// <summary>
    /// Inter-process communication service for communication between UI and background processes
    /// </summary>
    public class IPCService
    {
        /// <summary>
        /// Server and client both use this name, so a message is delivered only if the two match.
        /// </summary>
        private const string PipeName = "QuavimexAuthPipe";
        public const string ShowBackgroundRunningNotificationMessage = "quavimex://tray/background-running";
        
        private NamedPipeServerStream? _pipeServer;
        private CancellationTokenSource? _cancellationTokenSource;
        
        public event EventHandler<string>? MessageReceived;
        
        public void StartServer()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // The loop runs on a thread-pool thread, so StartServer returns at once.
            Task.Run(() => ListenForMessages(_cancellationTokenSource.Token));
        }

        private async void ListenForMessages(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance of this name may exist. A second listener fails
                    // here, lands in the general catch and retries every 500 ms.
                    _pipeServer = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Byte);
                    
                    // Cancelling the token while waiting throws OperationCanceledException, which
                    // ends the loop.
                    await _pipeServer.WaitForConnectionAsync(cancellationToken);
                    
                    using (var reader = new StreamReader(_pipeServer))
                    {
                        // Only the first line of each connection is read, and anything after it is
                        // ignored. A null or empty line raises no event.
                        var message = await reader.ReadLineAsync();
                        if (!string.IsNullOrEmpty(message))
                        {
                            // Handlers are invoked on the listener thread, so UI work has to be
                            // marshalled by the handler.
                            MessageReceived?.Invoke(this, message);
                        }
                        
                        // The instance is torn down after every message so the next loop pass can
                        // create a fresh one for the next client.
                        _pipeServer.Disconnect();
                        _pipeServer.Dispose();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Pipe server failed: release this instance so a new one can be created,
                    // report it, and pause before listening again.
                    _pipeServer?.Dispose();
                    AppLogger.Warn($"IPC pipe server failed: {ex.Message}", "IPC");
                    // The pause keeps repeated failures from spinning in a tight loop.
                    await Task.Delay(500);
                }
            }
        }
        
        public static async Task<bool> SendMessageAsync(string message)
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // If no server accepts within 1000 ms, this throws and the method returns
                    // false.
                    await pipeClient.ConnectAsync(1000);
                    using (var writer = new StreamWriter(pipeClient))
                    {
                        await writer.WriteLineAsync(message);
                        await writer.FlushAsync();
                        return true;
                    }
                }
            }
            catch
            {
                // Every failure, including a timeout or a broken pipe, becomes false rather than
                // an exception.
                return false;
            }
        }
        
        public void StopServer()
        {
            // Cancellation stops a pending WaitForConnectionAsync.
            _cancellationTokenSource?.Cancel();
            _pipeServer?.Dispose();
        }
    }
}
