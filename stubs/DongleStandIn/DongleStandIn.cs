// Stand-in for the BLE router dongle, a device that is not at hand here. It speaks the dongle's
// side of the serial protocol as the driver reads it and replays a reporting cycle from a file of
// JSON lines: the first line is the PUBLISH_OPEN message, each further line a PUBLISH_DATA message.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static ZenleMex.DeviceComProtocol;

namespace ZenleMex.Stubs
{
    public class DongleStandIn
    {
        #region members
        const byte SOF = 0xDA;
        static readonly byte[] EOL_SEQ = { 0x1F, 0x1F, 0x2E };

        readonly SerialPort _serialPort;
        readonly byte[] _mac;
        readonly List<(ModemCmd Command, byte[] Payload)> _cycle = new List<(ModemCmd, byte[])>();
        readonly List<byte> _rxBytes = new List<byte>();
        readonly object _lock = new object();
        int _nextCycleFrame = 0;
        int _resetCount = 0;
        uint _postInterval = 0;
        byte _sequenceNumber = 0;
        #endregion

        #region constructors
        DongleStandIn(string portName, string[] cycleLines, string mac)
        {
            _mac = mac.Split(':').Select(h => Convert.ToByte(h, 16)).ToArray();

            byte[][] messages = cycleLines.Where(l => l.Trim().Length > 0).Select(Encoding.UTF8.GetBytes).ToArray();
            _cycle.Add((ModemCmd.MODEM_CMD_POST_BEGIN, null));
            _cycle.Add((ModemCmd.MODEM_CMD_PUBLISH_OPEN, messages[0]));
            _cycle.AddRange(messages.Skip(1).Select(m => (ModemCmd.MODEM_CMD_PUBLISH_DATA, m)));
            _cycle.Add((ModemCmd.MODEM_CMD_PUBLISH_COMPLETE, null));

            _serialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            _serialPort.Open();
        }
        #endregion

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: DongleStandIn <port> <cycle file> <ble mac>");
                return 1;
            }

            new DongleStandIn(args[0], File.ReadAllLines(args[1]), args[2]).listen();
            return 0;
        }

        #region private
        void listen()
        {
            Console.WriteLine($"DongleStandIn: listening on {_serialPort.PortName}");
            byte[] buffer = new byte[512];
            while (true)
            {
                int count = _serialPort.BaseStream.Read(buffer, 0, buffer.Length);
                lock (_lock)
                {
                    _rxBytes.AddRange(buffer.Take(count));
                    byte[] frame;
                    while ((frame = takeFrame()) != null)
                        handleFrame(frame);
                }
            }
        }

        /// <summary>
        /// Takes the first whole frame from the received bytes (SOF, sequence, two size bytes, size
        /// bytes of type, payload and CRC, then the EOL), dropping bytes before the SOF; null while
        /// the frame is incomplete.
        /// </summary>
        byte[] takeFrame()
        {
            int sof = _rxBytes.IndexOf(SOF);
            _rxBytes.RemoveRange(0, sof < 0 ? _rxBytes.Count : sof);
            if (_rxBytes.Count < 4)
                return null;

            int length = 4 + (_rxBytes[2] | _rxBytes[3] << 8) + EOL_SEQ.Length;
            if (_rxBytes.Count < length)
                return null;

            byte[] frame = _rxBytes.Take(length).ToArray();
            _rxBytes.RemoveRange(0, length);
            return frame;
        }

        void handleFrame(byte[] ba)
        {
            byte[] body = ba[1..^EOL_SEQ.Length];
            if (!ba[^EOL_SEQ.Length..].SequenceEqual(EOL_SEQ) || SelvelorDongleTools.CCITT_CRC16(body[..^2]) != BitConverter.ToUInt16(body, body.Length - 2))
            {
                Console.WriteLine($"DongleStandIn: RX frame with a bad CRC or EOL dropped: {SelvelorDongleDriver.ByteArrayToHexString(ba)}");
                return;
            }

            var frame = new DeviceComFrame(body);
            if (frame.FrameType != DeviceComFrameType.DEVICECOM_BLOB)
            {
                Console.WriteLine($"DongleStandIn: RX {frame.FrameType}");
                if (frame.FrameType == DeviceComFrameType.DEVICECOM_ACK)
                    sendNextCycleFrame();
                return;
            }

            var modemFrame = new ModemFrame(frame.Payload);
            Console.WriteLine($"DongleStandIn: RX {modemFrame.Command} {SelvelorDongleDriver.ByteArrayToHexString(modemFrame.Payload)}");
            switch (modemFrame.Command)
            {
                case ModemCmd.MODEM_CMD_RESET:
                    // Starting over also drops a pending wait for the next cycle.
                    _resetCount++;
                    _nextCycleFrame = 0;
                    sendModemFrame(ModemCmd.MODEM_RSP_GET_BLE_MAC, _mac);
                    sendModemFrame(ModemCmd.MODEM_CMD_ENABLE_MODEM, null);
                    break;

                case ModemCmd.MODEM_CMD_SET_POST_INTERVAL:
                    _postInterval = BitConverter.ToUInt32(modemFrame.Payload, 0);
                    sendFrame(DeviceComFrameType.DEVICECOM_ACK, new byte[] { (byte)ReasonCode.DEVICECOM_REASON_CODE_SUCCESS, 0 });
                    break;
            }
        }

        /// <summary>
        /// Answers an ACK with the next frame of the cycle. Once PUBLISH_COMPLETE is acked, the
        /// next cycle begins after the post interval.
        /// </summary>
        void sendNextCycleFrame()
        {
            if (_nextCycleFrame == _cycle.Count)
            {
                _nextCycleFrame = 0;
                int resetCount = _resetCount;
                Task.Delay(TimeSpan.FromMilliseconds(_postInterval)).ContinueWith(_ =>
                {
                    lock (_lock)
                    {
                        if (resetCount == _resetCount)
                            sendNextCycleFrame();
                    }
                });
                return;
            }

            var (command, payload) = _cycle[_nextCycleFrame++];
            sendModemFrame(command, payload);
        }

        void sendModemFrame(ModemCmd command, byte[] payload)
        {
            string shown = payload == null ? string.Empty : command == ModemCmd.MODEM_RSP_GET_BLE_MAC ? SelvelorDongleDriver.ByteArrayToHexString(payload) : Encoding.UTF8.GetString(payload);
            Console.WriteLine($"DongleStandIn: TX {command} {shown}");
            sendFrame(DeviceComFrameType.DEVICECOM_BLOB, ModemFrame.BuildModemFrameByteArray(command, payload));
        }

        void sendFrame(DeviceComFrameType type, byte[] payload)
        {
            byte[] body = new byte[] { _sequenceNumber++ }.Concat(BitConverter.GetBytes((ushort)(3 + payload.Length))).Append((byte)type).Concat(payload).ToArray();
            byte[] ba = new[] { SOF }.Concat(body).Concat(BitConverter.GetBytes(SelvelorDongleTools.CCITT_CRC16(body))).Concat(EOL_SEQ).ToArray();
            if (type != DeviceComFrameType.DEVICECOM_BLOB)
                Console.WriteLine($"DongleStandIn: TX {type}");
            _serialPort.Write(ba, 0, ba.Length);
        }
        #endregion
    }
}
