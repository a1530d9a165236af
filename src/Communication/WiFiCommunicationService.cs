/*
 * Opens a TCP connection to the adapter at a host and port read from preferences, hands its stream
 * to a background read loop, and reports everything through CommunicationEvent. Open connects with
 * a five-second limit, stores the client and stream under openLock, then starts ReadLoop, which
 * raises DataReceived for each chunk until the stream ends or fails and then closes the channel.
 * Send writes ASCII bytes to the current stream and closes on failure. Close detaches both fields
 * under the same lock, so only the call that finds a client disposes it and raises
 * ConnectionClosed.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Maui.Storage;
using OS.OBDII.Interfaces;

namespace OS.OBDII.Communication
{
    /// <summary>
    /// The channel to a WiFi ELM327 adapter over TCP. Its host and port are settings whose
    /// defaults are those of the usual WiFi adapters.
    /// </summary>
    public class WiFiCommunicationService : ICommunicationService
    {
        public const string HostKey = "WiFiHost", PortKey = "WiFiPort";
        private TcpClient client;
        private NetworkStream stream;
        private readonly object openLock = new object();

        public event ChannelEventHandler CommunicationEvent;

        /// <summary>
        /// Read from Preferences on every access, so a changed setting takes effect at the next
        /// Open and in DeviceName.
        /// </summary>
        private static string Host => Preferences.Get(HostKey, "192.168.0.10");
        private static int Port => Preferences.Get(PortKey, 35000);

        public string DeviceName => $"WiFi OBDII {Host}:{Port}";

        public bool IsConnected => client?.Connected == true;

        private async Task Raise(CommunicationEvents communicationEvent, byte[] data = null, string description = "")
        {
            // Copied once so the check and the invocation list below see the same delegate.
            var handler = CommunicationEvent;
            if (handler == null)
                return;
            var args = new ChannelEventArgs { Event = communicationEvent, data = data ?? Array.Empty<byte>(), Description = description };
            // Each handler is awaited in turn; invoking the multicast delegate directly would
            // await only the last handler's task.
            foreach (ChannelEventHandler h in handler.GetInvocationList())
                await h(this, args);
        }

        public async Task Open()
        {
            // The client is stored only after it connects, so a failed attempt leaves the current
            // fields unchanged.
            var newClient = new TcpClient();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await newClient.ConnectAsync(Host, Port, timeout.Token);
            }
            catch (Exception ex)
            {
                newClient.Dispose();
                await Raise(CommunicationEvents.NotConnected, description: $"Unable to connect to {DeviceName}: {ex.Message}");
                return;
            }
            lock (openLock)
            {
                client = newClient;
                stream = newClient.GetStream();
            }
            // The loop gets this client and stream as arguments, so it keeps reading them and
            // closes only if this client is still the current one.
            _ = Task.Run(() => ReadLoop(newClient, stream));
            await Raise(CommunicationEvents.ConnectionOpen);
        }

        private async Task ReadLoop(TcpClient owner, NetworkStream from)
        {
            var buffer = new byte[1024];
            try
            {
                int count;
                // ReadAsync returns 0 when the adapter closes the connection; buffer[..count]
                // copies the bytes into a new array, so handlers keep them while the buffer is
                // reused.
                while ((count = await from.ReadAsync(buffer)) > 0)
                    await Raise(CommunicationEvents.DataReceived, buffer[..count]);
            }
            catch (Exception)
            {
            }
            // The adapter went away: the channel is closed as if asked.
            if (client == owner)
                Close();
        }

        public async Task Send(string request)
        {
            // A local copy, so a concurrent Close can't null the stream between the check and the
            // write; with no stream the request is dropped.
            var to = stream;
            if (to == null)
                return;
            try
            {
                await to.WriteAsync(Encoding.ASCII.GetBytes(request));
            }
            catch (Exception)
            {
                Close();
            }
        }

        /// <summary>
        /// Closes the connection; ConnectionClosed is raised only when one was open.
        /// </summary>
        public void Close()
        {
            TcpClient closing;
            lock (openLock)
            {
                closing = client;
                client = null;
                stream = null;
            }
            // A second Close finds null here and returns without raising another event.
            if (closing == null)
                return;
            closing.Dispose();
            // Blocks until every handler has finished.
            Raise(CommunicationEvents.ConnectionClosed).Wait();
        }
    }
}
