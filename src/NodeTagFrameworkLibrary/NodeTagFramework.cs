// Node tag layout, as carried Base64-encoded in a PUBLISH_DATA message's dev_data:
//   bytes 0-5   device address
//   byte  6     RSSI (signed, dBm)
//   byte  7     tag type
//   byte  8     length n of the UID
//   9 .. 8+n    UID bytes
//   the rest    DAT bytes
using System;
using SelvelorMRAPLibrary;

namespace NodeTagFrameworkLibrary
{
    public static class NodeTagFramework
    {
        #region members
        const int DEVICE_ADDR_LENGTH = 6;
        const int HEADER_LENGTH = DEVICE_ADDR_LENGTH + 3;
        #endregion

        /// <summary>
        /// The reporting device's address, signal strength and tag type.
        /// </summary>
        public class TagDeviceRecord
        {
            public TagDeviceRecord(byte[] deviceAddr, int rssi, MRAP.TagType tagType)
            {
                DeviceAddr = deviceAddr;
                RSSI = rssi;
                TagType = tagType;
            }

            public byte[] DeviceAddr { get; private set; }
            public int RSSI { get; private set; }
            public MRAP.TagType TagType { get; private set; }
        }

        /// <summary>
        /// One decoded node tag: its device record, UID bytes and DAT bytes.
        /// </summary>
        public class NodeTag
        {
            public NodeTag(TagDeviceRecord deviceRecord, byte[] uid, byte[] dat)
            {
                DeviceRecord = deviceRecord;
                UID = uid;
                DAT = dat;
            }

            public TagDeviceRecord DeviceRecord { get; private set; }
            public byte[] UID { get; private set; }
            public byte[] DAT { get; private set; }
        }

        #region publicAPI
        /// <summary>
        /// Decodes a Base64 node tag. Returns false, with a null tag, for text that is not Base64
        /// or bytes too short for the header and the UID length it gives.
        /// </summary>
        public static bool Base64ToNodeTag(string base64, out NodeTag nodeTag)
        {
            nodeTag = null;
            byte[] ba;
            try
            {
                ba = Convert.FromBase64String(base64);
            }
            catch (Exception)
            {
                return false;
            }

            if (ba.Length < HEADER_LENGTH)
                return false;

            int uidLength = ba[HEADER_LENGTH - 1];
            if (ba.Length < HEADER_LENGTH + uidLength)
                return false;

            var deviceRecord = new TagDeviceRecord(ba[..DEVICE_ADDR_LENGTH], (sbyte)ba[DEVICE_ADDR_LENGTH], (MRAP.TagType)ba[DEVICE_ADDR_LENGTH + 1]);
            nodeTag = new NodeTag(deviceRecord, ba[HEADER_LENGTH..(HEADER_LENGTH + uidLength)], ba[(HEADER_LENGTH + uidLength)..]);
            return true;
        }
        #endregion
    }
}
