/*
 * Extends SerialPort with async reads and writes on its BaseStream, both passing the cancellation
 * token on to the stream. ReadAsync loops until exactly the requested count has arrived.
 */
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace SerialPortLibrary
{
    public static class SerialPortExtensions
    {
        /// <summary>
        /// Reads from the port's stream until count bytes have arrived.
        /// </summary>
        public static async Task<byte[]> ReadAsync(this SerialPort serialPort, int count, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // A stream read can return fewer bytes than asked, so each pass fills from offset
                // read; e.g. count 8 arriving as 5 then 3 bytes.
                int received = await serialPort.BaseStream.ReadAsync(buffer, read, count - read, cancellationToken);
                // A zero-byte read means the stream has ended; without this throw the loop would
                // never finish.
                if (received == 0)
                    throw new EndOfStreamException("The serial port's stream has ended.");
                read += received;
            }
            return buffer;
        }

        /// <summary>
        /// Writes all the bytes to the port's stream.
        /// </summary>
        public static async Task WriteAsync(this SerialPort serialPort, byte[] bytes, CancellationToken cancellationToken)
        {
            await serialPort.BaseStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
    }
}
