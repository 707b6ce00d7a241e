/*
 * Sends text commands over the inherited stream and reads back replies ending in a line feed, one
 * exchange at a time. SendReceiveStringAsync takes a one-slot semaphore so that concurrent callers
 * cannot interleave their writes and reads. TrySendReceiveAsync then writes UTF-8 bytes and reads
 * to the LF, reconnecting and resending after each read timeout. The reply is decoded as ASCII and
 * cut to the expected length.
 */
using Serilog;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderManager.Client
{
    public class RobotClient : ClientConnectionHandler
    {
        /// <summary>
        /// Initial count 1 makes this an exclusive lock on the stream for a full send-and-receive.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1);

        public RobotClient(string target, int targetPort) : base(target, targetPort) { }

        public async Task<string> SendReceiveStringAsync(string txString)
        {
            // Assumes the reply has exactly as many characters as the request.
            return await SendReceiveStringAsync(txString, txString.Length);
        }

        public async Task<string> SendReceiveStringAsync(string txString, int rxLength, int timeoutMs = 500, int retries = 3)
        {
            // The same timeoutMs bounds both the lock wait and each read. If another exchange
            // holds the lock longer, this throws before anything is sent.
            if (!await _semaphore.WaitAsync(timeoutMs))
            {
                throw new TimeoutException("Another exchange still holds the connection");
            }
            try
            {
                return await TrySendReceiveAsync(txString, rxLength, timeoutMs, retries);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task SendStringAsync(string txString)
        {
            var txData = Encoding.UTF8.GetBytes(txString);
            await SendByteArrayAsync(txData);
        }

        async private Task SendByteArrayAsync(byte[] txData)
        {
            try
            {
                // An IOException here is not rethrown. The method reconnects with a 1 s limit and
                // returns normally, without resending txData.
                await stream.WriteAsync(txData);
            }
            catch (IOException ex)
            {
                Log.Error(ex, "Connection lost, Retrying connection...");
                await TcpConnectAsync(timeoutMs: 1000);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Stream is not writable");
                throw;
            }
        }


        async private Task<string> TrySendReceiveAsync(string txString, int rxLength, int timeoutMs = 1000, int retries = 3)
        {
            // Each pass resends the whole command. Only TimeoutException leads to a retry, and
            // other exceptions propagate. With retries 3 there are at most three sends; with 0 it
            // throws at once.
            for (int i = 0; i < retries; i++)
            {
                try
                {
                    await SendStringAsync(txString);
                    return await ReadStringAsync(rxLength, timeoutMs);
                }
                catch (TimeoutException ex)
                {
                    Log.Error(ex, "Robot response timed out");
                    Log.Information("Attempting new connection");
                    await TcpConnectAsync(timeoutMs: 1000);
                }
            }

            throw new Exception("Failed to get response from serial");
        }

        async private Task<string> ReadStringAsync(int length = 64, int timeoutMs = 1000)
        {
            var buffer = await ReadBufferAsync(timeoutMs);
            // Takes the first length bytes of the 1024-byte buffer. If length exceeds the bytes
            // actually read, the result ends in NUL characters.
            return Encoding.ASCII.GetString(buffer, 0, length);
        }

        async private Task<byte[]> ReadBufferAsync(int timeoutMs = 1000)
        {
            byte[] buffer = new byte[1024];
            int totalRead = 0;
            var timeout = TimeSpan.FromMilliseconds(timeoutMs);

            // One token covers the whole loop, so timeoutMs bounds the complete reply rather than
            // each packet.
            using var cts = new CancellationTokenSource(timeout);
            try
            {
                // Reads until the frame's closing LF, so a reply split across packets arrives whole.
                do
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), cts.Token);
                    // A zero-byte read means the peer closed the connection.
                    if (read == 0)
                        throw new Exception("Disconnected");
                    totalRead += read;
                } while (buffer[totalRead - 1] != '\n');
            }
            catch (OperationCanceledException)
            {
                // Converted so that TrySendReceiveAsync, which retries only on TimeoutException,
                // treats a slow reply as retryable.
                throw new TimeoutException("Read timed out");
            }

            return buffer;
        }
    }
}
