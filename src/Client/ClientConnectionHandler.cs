/*
 * Holds one TCP link to Target:TargetPort for derived clients and keeps it alive with periodic
 * ICMP pings. A connect replaces tcpClient and stream, and OnConnect then sets IsConnected.
 * Connect failures and timeouts are logged rather than thrown, so callers learn the outcome only
 * from IsConnected. StartKeepAlive runs a background loop that pings every 5 s while connected. On
 * a failed ping the loop clears IsConnected and reconnects; StopKeepAlive ends the loop by
 * cancelling the shared _cts.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RoboCylinderManager.Client
{
    public abstract class ClientConnectionHandler
    {
        /// <summary>
        /// Replaced on every connect; stream below always belongs to the latest instance.
        /// </summary>
        protected TcpClient tcpClient;
        /// <summary>
        /// Derived classes read and write replies through this stream, so it must be set by a
        /// successful connect first.
        /// </summary>
        protected NetworkStream stream;
        protected bool isTcpKeepAlive;
        /// <summary>
        /// Token source of the running keep-alive loop: StartKeepAlive replaces it and
        /// StopKeepAlive cancels it.
        /// </summary>
        private CancellationTokenSource _cts;
        public string Target { get; protected set; }
        public int TargetPort { get; protected set; }
        public bool IsConnected { get; protected set; }

        protected ClientConnectionHandler(string target, int targetPort)
        {
            Target = target;
            TargetPort = targetPort;
        }

        /// <summary>
        /// Waits at most timeoutMs for the connect. On a timeout the half-opened client is
        /// disposed. On any failure the error is only logged and IsConnected keeps its previous
        /// value.
        /// </summary>
        public async Task TcpConnectAsync(int timeoutMs = 5000)
        {
            var timeout = TimeSpan.FromMilliseconds(timeoutMs);

            using var cts = new CancellationTokenSource(timeout);

            try
            {
                await TryTcpConnectAsync(cts);
                OnConnect();
            }
            catch (OperationCanceledException ex)
            {
                tcpClient?.Dispose();
                Serilog.Log.Error(ex, "TCP connection timed out");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "TCP connect error");
            }
        }

        /// <summary>
        /// Same flow as TcpConnectAsync but blocking and with no timeout of its own, so it waits as
        /// long as TcpClient.Connect does.
        /// </summary>
        public void TcpConnect()
        {
            try
            {
                TryTcpConnect();
                OnConnect();
            }
            catch (OperationCanceledException ex)
            {
                tcpClient?.Dispose();
                Serilog.Log.Error(ex, "TCP connection timed out");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "TCP connect error");
            }
        }

        /// <summary>
        /// If no connect has run, tcpClient is null, the call throws, and the catch only logs, so
        /// IsConnected is not cleared.
        /// </summary>
        public void TcpDisconnect()
        {
            try
            {
                tcpClient.Dispose();
                OnDisconnect();
            }
            catch
            {
                Serilog.Log.Error("Unable to close connection");
            }
        }

        public void StopKeepAlive()
        {
            _cts?.Cancel();
        }

        public void StartKeepAlive()
        {
            // A second call replaces _cts, so StopKeepAlive can then cancel only the newest loop.
            _cts = new CancellationTokenSource();
            Task.Run(() => TcpKeepAlive(_cts.Token));
        }

        async private Task TcpKeepAlive(CancellationToken cancellationToken)
        {
            Serilog.Log.Information("Starting Robocylinder ping keep alive");
            while (!cancellationToken.IsCancellationRequested)
            {
                // While disconnected the loop polls every 50 ms without pinging, so pinging
                // resumes only once some connect succeeds.
                if (!IsConnected)
                {
                    await Task.Delay(50, cancellationToken);
                    continue;
                }
                try
                {
                    // This checks only that the host answers ICMP, not that the TCP socket still
                    // works.
                    TryPing(Target);
                }
                catch
                {
                    OnDisconnect();
                    Serilog.Log.Information("Reconnecting to @ {Target}:{TargetPort}", Target, TargetPort);
                    // Reconnect allows up to 60 s; a connect that succeeds marks the link connected
                    // again.
                    await TcpConnectAsync(60000);
                }
                try
                {
                    // Pings are spaced 5 s apart, and a cancel during this wait ends the loop.
                    await Task.Delay(5000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    break; // cancellation requested, exit loop
                }
            }
        }

        private static void TryPing(string target)
        {
            using var pingSender = new Ping();

            // Waits up to 4000 ms. Any status other than Success becomes a SocketException, so the
            // keep-alive catch treats it the same as a thrown ping error.
            PingReply reply = pingSender.Send(target, 4000);
            if (reply.Status != IPStatus.Success)
            {
                Serilog.Log.Error("Connection to {Target} Lost.", target);
                throw new SocketException();
            }
        }

        async private Task TryTcpConnectAsync(CancellationTokenSource cts)
        {
            // Disposes any earlier client first, so a reconnect does not leave the old socket
            // open.
            tcpClient?.Dispose();
            tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(Target, TargetPort, cts.Token);
            stream = tcpClient.GetStream();
            Serilog.Log.Information("Connected to @ {Target}:{TargetPort}", Target, TargetPort);
        }

        private void TryTcpConnect()
        {
            tcpClient = new TcpClient();
            tcpClient.Connect(Target, TargetPort);
            stream = tcpClient.GetStream();
            Serilog.Log.Information("Connected to @ {Target}:{TargetPort}", Target, TargetPort);
        }

        private void OnConnect()
        {
            IsConnected = true;
            isTcpKeepAlive = true;
        }

        private void OnDisconnect()
        {
            IsConnected = false;
        }
    }
}
