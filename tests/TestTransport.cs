using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenleMex;

namespace ZenleMex.Tests
{
    /// <summary>
    /// Hands the driver bytes as a serial port would, and records the frames that it writes.
    /// </summary>
    public class TestTransport : SelvelorDongleSerialTransport
    {
        readonly List<byte[]> _written = new List<byte[]>();
        bool _isOpen = false;

        public override int BytesToRead => 0;
        public override bool IsOpen => _isOpen;
        public override void Open() => _isOpen = true;

        public override Task<int> WriteBytesAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            lock (_written)
                _written.Add(bytes);
            return Task.FromResult(bytes.Length);
        }

        public override Task<byte[]> ReadBytesAsync(int count, CancellationToken cancellationToken) => Task.FromResult(new byte[0]);

        public void Receive(byte[] bytes) => OnBytesReceived(new OnBytesReceivedEventArgs(bytes));

        /// <summary>
        /// The written frames, each without its SOF and EOL.
        /// </summary>
        public List<DeviceComProtocol.DeviceComFrame> Sent
        {
            get
            {
                lock (_written)
                    return _written.Select(b => new DeviceComProtocol.DeviceComFrame(b[1..^3])).ToList();
            }
        }
    }
}
