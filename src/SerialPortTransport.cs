/*
 * Binds the dongle transport contract to a serial port at 115200 baud, 8 data bits, no parity, one
 * stop bit and no handshake. Every operation goes through the port owned by a SerialPortManager
 * started in the constructor. That port's DataReceived callback drains whatever is buffered and
 * hands the chunk to BytesReceived subscribers. Static helpers list port names and pair them with
 * device captions queried through WMI.
 */
using LoggerLibrary;
using SerialPortLibrary;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace ZenleMex
{
    public class SerialPortTransport : SelvelorDongleSerialTransport
    {
        const int BAUD_RATE = 115200;
        const int NUM_DATA_BITS = 8;
        readonly SerialPort _serialPort;
        readonly SerialPortListener.Serial.SerialPortManager _spManager;

        public SerialPortTransport(string portName, Logger logger = null) : base(logger)
        {
            _serialPort = new SerialPort(portName, BAUD_RATE, Parity.None, NUM_DATA_BITS, StopBits.One);
            _serialPort.Handshake = Handshake.None;

            // Each transport has its own manager, reached through BytesToRead, IsOpen, Open,
            // ReadBytesAsync and WriteBytesAsync.
            _spManager = new SerialPortListener.Serial.SerialPortManager();
            _spManager.StartListening(portName, BAUD_RATE, Parity.None, NUM_DATA_BITS, StopBits.One);

            // SerialPort raises DataReceived on a worker thread, so BytesReceived subscribers run
            // there too and must marshal to a UI thread themselves.
            _spManager._serialPort.DataReceived += new SerialDataReceivedEventHandler((s, a) =>
            {
                SerialPort sp = (SerialPort)s;
                // The count is taken once, so only bytes already buffered are read; anything
                // arriving afterwards is left for a later event, and an empty buffer raises
                // nothing.
                int count = sp.BytesToRead;

                if (count > 0)
                {
                    // go ahead and read all the bytes and forward it along
                    byte[] bytes = new byte[count];
                    sp.Read(bytes, 0, count);
                    this.OnBytesReceived(new OnBytesReceivedEventArgs(bytes));
                }
            });
        }

        public override int BytesToRead => _spManager._serialPort.BytesToRead;

        public override bool IsOpen => _spManager._serialPort.IsOpen;

        /// <summary>
        /// The check avoids the exception SerialPort.Open throws on a port that is already open, so
        /// Open can be called repeatedly.
        /// </summary>
        public override void Open()
        {
            if (!_spManager._serialPort.IsOpen)
                _spManager._serialPort.Open();
        }

        public override async Task<byte[]> ReadBytesAsync(int count, CancellationToken cancellationToken)
        {
            return await _spManager._serialPort.ReadAsync(count, cancellationToken);
        }

        public override async Task<int> WriteBytesAsync(byte[] bytes, CancellationToken cancellationToken)
        {
            Task task = _spManager._serialPort.WriteAsync(bytes, cancellationToken);
            await task;

            // Once the await returns, the task has completed, so a successful write reports
            // bytes.Length; a failed or cancelled write surfaces as an exception from the await
            // rather than as 0.
            return task.IsCompleted ? bytes.Length : 0;
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// ComPort holds the bare name such as "COM3", and PortName holds the full device caption
        /// containing "(COM3)".
        /// </summary>
        public struct PortInformation
        {
            public string ComPort;
            public string PortName;
            public PortInformation(string comPort, string portName)
            {
                this.ComPort = comPort;
                this.PortName = portName;
            }
        }
        /// <summary>
        /// Pairs each Windows device caption containing "(COM" with the port name that the caption
        /// holds in parentheses, so COM1 does not match a caption for COM10. Any failure, for
        /// example WMI being unavailable, gives an empty array.
        /// </summary>
        public static PortInformation[] GetPortInformation()
        {
            PortInformation[] ret = new List<PortInformation>().ToArray();

            try
            {
                // The LIKE filter limits the query to plug-and-play devices whose caption contains
                // "(COM", the form Windows uses for serial ports.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    string[] ports = SerialPort.GetPortNames();
                    var portNames = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["Caption"].ToString());
                    var portList = new List<PortInformation>();

                    foreach (string portNameCaption in portNames)
                    {
                        foreach (string port in ports)
                        {
                            // look for a port that matches
                            if (portNameCaption.Contains("(" + port + ")"))
                            {
                                portList.Add(new PortInformation(port, portNameCaption));
                                // Stopping at the first match gives each caption at most one
                                // entry; a port with no matching caption is left out.
                                break;
                            }
                        }
                    }

                    ret = portList.ToArray();
                }
            }
            catch (Exception e)
            {
                // This static method has no logger, so errors go to the console.
                Console.WriteLine("GetPortInformation: Exception " + e.Message);
                ret = new List<PortInformation>().ToArray();
            }

            return ret;
        }

        protected override void OnBytesReceived(OnBytesReceivedEventArgs e)
        {
            base.OnBytesReceived(e);
        }
    }
}
