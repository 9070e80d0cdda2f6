/*
 * Defines the wire formats exchanged with the dongle. A DeviceComFrame is the outer transport
 * frame, read from raw bytes into sequence, size, type, payload and CRC. A BLOB frame's payload is
 * itself a ModemFrame made of a two-byte size, a command byte and a payload, and
 * BuildModemFrameByteArray writes that inner layout for outgoing commands. The enums give the byte
 * values for frame types, modem commands and ACK/NAK reason codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelvelorMRAPLibrary;

namespace ZenleMex
{
    public class DeviceComProtocol
    {
        public static int DEVICECOM_MINPACKETSIZE = 7;

        public DeviceComProtocol() { }

        /// <summary>
        /// Decoded from a two-byte ACK or NAK payload: a reason code, then a raw value byte.
        /// </summary>
        public struct ModemResponse
        {
            public ReasonCode reasonCode;
            public byte value;

            public ModemResponse(ReasonCode reasonCode, byte value)
            {
                this.reasonCode = reasonCode;
                this.value = value;
            }
        }

        public class DeviceComFrame
        {
            /// <summary>
            /// Layout: a sequence byte, a two-byte Size, a type byte, Size - 3 payload bytes and a
            /// two-byte CRC, so a full frame is Size + 3 bytes. For example Size 5 gives a 2-byte
            /// payload and 8 bytes in all. Multi-byte fields go through BitConverter and so follow
            /// the host's byte order. The CRC is only stored.
            /// </summary>
            public DeviceComFrame(byte[] ba)
            {
                int index = 0;

                Sequence = ba[index++];
                Size = BitConverter.ToUInt16(ba, index);
                index += 2;
                FrameType = (DeviceComFrameType)ba[index++];

                // A Size below 3 makes this allocation throw, and a buffer shorter than Size + 3
                // bytes makes the copy or the CRC read throw.
                _payload = new byte[Size - 3];
                try
                {
                    Array.Copy(ba, index, _payload, 0, Size - 3);
                }
                catch (Exception)
                {                    
                    throw;
                }
                index += Size - 3;

                CRC = BitConverter.ToUInt16(ba, index);
            }

			public byte Sequence { get; }
			
			public ushort Size { get; }

            public DeviceComFrameType FrameType { get; }

            byte[] _payload = null;
            public byte[] Payload
            {
                get { return _payload; }
            }

            public ushort CRC { get; }
        }

        public class ModemFrame
        {
            /// <summary>
            /// Reads the two-byte size and the command byte; Payload is every byte after those
            /// three, whether or not that matches Size.
            /// </summary>
            public ModemFrame(byte[] ba)
            {
                int index = 0;
                Size = BitConverter.ToUInt16(ba, index);
                index += 2;

                Command = (ModemCmd)ba[index++];

                Payload = ba.Skip(3).ToArray();
            }

            public static byte[] BuildModemFrameByteArray(ModemCmd cmd, byte[] payload = null)
            {
                IEnumerable<byte> bae = Enumerable.Empty<byte>();

                // Size counts the command byte plus the payload, so a 4-byte payload gives 5 and
                // the output is [0x05, 0x00, cmd, then the 4 payload bytes] on a little-endian
                // host. A payload over 65534 bytes wraps the ushort.
                ushort size = payload == null ? (ushort)1 : (ushort)(1 + payload.Length);
                bae = bae.Concat(BitConverter.GetBytes(size)).Append((byte)cmd);

                if (payload != null)
                    bae = bae.Concat(payload);

                return bae.ToArray();
            }

            public ushort Size { get; }
            public ModemCmd Command { get; }
            public byte[] Payload { get; private set; }        
        }

        /// <summary>
        /// Defines the possible values for the 'DeviceComFrame.FrameType' byte
        /// found in the header of every DeviceComFrame.
        /// </summary>
        public enum DeviceComFrameType : byte
        {
            DEVICECOM_HEARTBEAT = 0x01,

            DEVICECOM_GET_TAG_COUNT = 0x02,

            DEVICECOM_GET_TAGS = 0x03,

            DEVICECOM_DELETE_TAG = 0x04,

            DEVICECOM_CLEAR_TAG_TABLE = 0x05,

            DEVICECOM_TAG_SCAN = 0x06,

            // The payload is a ModemFrame
            DEVICECOM_BLOB = 0x07,

            // The payload holds the ModemResponse (reason code and value)
            DEVICECOM_ACK = 0x10,

            // The payload holds the ModemResponse (reason code and value)
            DEVICECOM_NAK = 0x11,

            DEVICECOM_GET_TAGS_RSP = 0x12,

            DEVICECOM_TAG_SCAN_RSP = 0x13
        }

        public enum ModemCmd : byte
        {
            /// <summary>
            /// Values are implicit, counting up from 0 (IDLE) to 17 (LIST_SIZE), so inserting or
            /// reordering members changes the bytes sent and matched on the wire.
            /// </summary>
            MODEM_CMD_IDLE,
            MODEM_CMD_ENABLE_MODEM,
            MODEM_CMD_ATTENTION,
            MODEM_CMD_POST_BEGIN,
            MODEM_CMD_PUBLISH_OPEN,
            MODEM_CMD_PUBLISH_TELEMETRY,
            MODEM_CMD_PUBLISH_DATA,
            MODEM_CMD_PUBLISH_COMPLETE,
            MODEM_CMD_COMMAND_MODE,
            MODEM_CMD_POST_COMPLETE,
            MODEM_CMD_DISABLE_MODEM,
            MODEM_CMD_RESET_MODEM,
            MODEM_CMD_RESET,
            MODEM_CMD_ACQUIRE_POST,
            MODEM_CMD_SET_POST_INTERVAL,
            MODEM_CMD_GET_BLE_MAC,
            MODEM_RSP_GET_BLE_MAC,
            MODEM_CMD_LIST_SIZE		
		}
        
        public enum ReasonCode : byte
        {
            DEVICECOM_REASON_CODE_SUCCESS,
            /// <summary>
            /// Failure codes start at 0x80, so NOT_SUPPORTED is 0x81 and OUT_OF_RANGE is 0x82.
            /// </summary>
            DEVICECOM_REASON_CODE_ERROR = 0x80,
            DEVICECOM_REASON_CODE_NOT_SUPPORTED,
            DEVICECOM_REASON_CODE_OUT_OF_RANGE
        }
    }    
}
