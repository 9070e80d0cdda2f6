using System.IO.Ports;

namespace SerialPortListener.Serial
{
    /// <summary>
    /// Owns the serial port that a transport reads and writes.
    /// </summary>
    public class SerialPortManager
    {
        public SerialPort _serialPort;

        /// <summary>
        /// Sets the port up with the given line settings and no handshake. The port is not opened
        /// here; its owner opens it once its handlers are in place.
        /// </summary>
        public void StartListening(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            _serialPort.Handshake = Handshake.None;
        }
    }
}
