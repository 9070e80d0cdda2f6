/*
 * Sets the contract for a byte-level link to the dongle. Concrete transports implement opening,
 * counting, reading and writing, and pass each incoming chunk to OnBytesReceived, which raises
 * BytesReceived with a private copy of the bytes.
 */
using LoggerLibrary;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleMex
{
    public class OnBytesReceivedEventArgs : EventArgs
    {
        public OnBytesReceivedEventArgs( byte[] receivedBytes)
        {
            // Copying lets a subscriber keep its bytes even if the sender later reuses or
            // overwrites its own buffer.
            ReceivedBytes = new byte[receivedBytes.Length];
            Array.Copy(receivedBytes, 0, ReceivedBytes, 0, receivedBytes.Length);
        }

        public byte[] ReceivedBytes { get; private set; }
    }

    public abstract class SelvelorDongleSerialTransport
    {
        public event EventHandler<OnBytesReceivedEventArgs> BytesReceived;
        readonly Logger _logger = null;

        public SelvelorDongleSerialTransport(Logger logger = null)
        {
            _logger = logger;
            _logger?.SetLogHeader(nameof(SelvelorDongleSerialTransport));
        }

        public abstract int BytesToRead { get; }
        public abstract bool IsOpen { get; }
        public abstract void Open();
        public abstract Task<int> WriteBytesAsync(byte[] bytes, CancellationToken cancellationToken);
        public abstract Task<byte[]> ReadBytesAsync(int count, CancellationToken cancellationToken);
        protected virtual void OnBytesReceived(OnBytesReceivedEventArgs e)
        {
            // Reading the field once into a local means an unsubscribe on another thread between
            // the null check and the call cannot make it invoke null.
            EventHandler<OnBytesReceivedEventArgs> handler = BytesReceived;
            if (null != handler)
                handler(this, e);
        }

        void logError(string error) => _logger?.LogError(error);
        void logInfo(string info) => _logger?.LogInfo(info);
    }
}
