/*
 * Exercises the dongle driver through a test transport: each test feeds raw bytes in with Receive
 * and checks the frames the driver sent (gathered in Sent), its state changes, events and
 * diagnostic counters. Frame and Modem build wire frames in the layout the driver reads, and
 * WaitFor polls because the driver answers asynchronously. xUnit builds a new instance for each
 * test, so every test starts with a fresh driver, router and state list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using LoggerLibrary;
using Xunit;
using static ZenleMex.DeviceComProtocol;
using static ZenleMex.SelvelorDongleDriver;

namespace ZenleMex.Tests
{
    public class SelvelorDongleDriverTests
    {
        // MODEM_RSP_GET_BLE_MAC for 11:22:33:44:55:4D, sequence 4; its CRC ends in 1F.
        static readonly byte[] MacFrame = { 0xDA, 0x04, 0x0C, 0x00, 0x07, 0x07, 0x00, 0x10, 0x11, 0x22, 0x33, 0x44, 0x55, 0x4D, 0x46, 0x1F, 0x1F, 0x1F, 0x2E };
        /// <summary>
        /// Its router_deviceCount of 2 is the DeviceCount that the whole-cycle test expects.
        /// </summary>
        const string OpenJson = "{\"router_mac\":\"A1B2C3D4E5F6\",\"dev_type\":1,\"router_tl\":\"tl\",\"router_tlid\":\"7\",\"router_lat\":45.5,\"router_long\":-73.25,\"router_deviceCount\":2}";

        readonly TestTransport _transport = new TestTransport();
        readonly SelvelorRouter _router = new SelvelorRouter();
        readonly SelvelorDongleDriver _driver;
        /// <summary>
        /// Written from the driver's PropertyChanged handler while the test thread reads it, so
        /// both sides lock it.
        /// </summary>
        readonly List<DongleState> _states = new List<DongleState>();

        public SelvelorDongleDriverTests()
        {
            _driver = new SelvelorDongleDriver(_transport, _router, new Logger());
            _driver.PropertyChanged += (s, a) =>
            {
                if (a.PropertyName == "BLEDongleState")
                    lock (_states) _states.Add(_driver.BLEDongleState);
            };
        }

        /// <summary>
        /// The size field is 3 plus the payload length, little-endian, and the CRC16 covers
        /// sequence, size, type and payload; e.g. a two-byte ACK payload gives size 5 and a 12-byte
        /// frame. The sequence is always 0.
        /// </summary>
        static byte[] Frame(DeviceComFrameType type, byte[] payload)
        {
            byte[] body = new byte[] { 0 }.Concat(BitConverter.GetBytes((ushort)(3 + payload.Length))).Append((byte)type).Concat(payload).ToArray();
            return new byte[] { 0xDA }.Concat(body).Concat(BitConverter.GetBytes(SelvelorDongleTools.CCITT_CRC16(body))).Concat(new byte[] { 0x1F, 0x1F, 0x2E }).ToArray();
        }

        static byte[] Modem(ModemCmd cmd, string json = null) =>
            Frame(DeviceComFrameType.DEVICECOM_BLOB, ModemFrame.BuildModemFrameByteArray(cmd, json == null ? null : Encoding.UTF8.GetBytes(json)));

        /// <summary>
        /// Only dev_data varies; the router MAC matches the one in OpenJson.
        /// </summary>
        static string DataJson(string devData) => $"{{\"router_mac\":\"A1B2C3D4E5F6\",\"dev_mac\":\"x\",\"dev_data\":\"{devData}\"}}";

        List<ModemFrame> SentCommands() =>
            _transport.Sent.Where(f => f.FrameType == DeviceComFrameType.DEVICECOM_BLOB).Select(f => new ModemFrame(f.Payload)).ToList();

        int SentAcks() => _transport.Sent.Count(f => f.FrameType == DeviceComFrameType.DEVICECOM_ACK);

        /// <summary>
        /// Sets a post interval of 10000 ms, enables the dongle and waits for SET_POST_INTERVAL.
        /// </summary>
        void EnableWithPostTableInterval()
        {
            _driver.PostTableInterval = 10000;
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_ENABLE_MODEM));
            WaitFor(() => SentCommands().Any(c => c.Command == ModemCmd.MODEM_CMD_SET_POST_INTERVAL));
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the deadline passes, then asserts it once
        /// more, so running out of time fails the test.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 3)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void StartSendsResetThatTimesOutWithoutReply()
        {
            // Construction alone starts the driver: its first send is a RESET, and with no reply
            // it reaches Timeout within three seconds.
            WaitFor(() => _transport.Sent.Count == 1);
            Assert.Equal(ModemCmd.MODEM_CMD_RESET, SentCommands().Single().Command);

            WaitFor(() => _driver.BLEDongleState == DongleState.Timeout);
        }

        [Fact]
        public void EnableIsAcked()
        {
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_ENABLE_MODEM));

            // Without a PostTableInterval, the driver answers ENABLE_MODEM with an ACK straight
            // away.
            WaitFor(() => SentAcks() == 1);
            Assert.Equal(DongleState.Enabled, _driver.BLEDongleState);
        }

        [Fact]
        public void PostTableIntervalIsSentAfterEnableAndAnAckReturnsToEnabled()
        {
            EnableWithPostTableInterval();
            // Unlike EnableIsAcked, with an interval set, enable is answered by SET_POST_INTERVAL
            // carrying 10000 as four little-endian bytes. The ACK only follows the dongle's ACK.
            Assert.Equal(BitConverter.GetBytes(10000u), SentCommands().Last().Payload);
            Assert.Equal(0, SentAcks());

            _transport.Receive(Frame(DeviceComFrameType.DEVICECOM_ACK, new byte[] { 0x00, 0x00 }));
            WaitFor(() => SentAcks() == 1);
            Assert.Equal(DongleState.Enabled, _driver.BLEDongleState);
        }

        [Fact]
        public void NackLeadsThroughTimeoutToNewReset()
        {
            EnableWithPostTableInterval();

            _transport.Receive(Frame(DeviceComFrameType.DEVICECOM_NAK, new byte[] { 0x80, 0x00 }));

            // Fifteen seconds, not the default three, because this path waits out the driver's
            // timeout; the second RESET marks the restart. Skipping the leading Reset states
            // leaves the sequence from Enabled onward.
            WaitFor(() => SentCommands().Count(c => c.Command == ModemCmd.MODEM_CMD_RESET) == 2, 15);
            lock (_states)
                Assert.Equal(new[] { DongleState.Enabled, DongleState.UpdatePostTableInterval, DongleState.Timeout, DongleState.Reset }, _states.SkipWhile(s => s == DongleState.Reset));
        }

        [Fact]
        public void WholeCycleIsAckedAndPostCompleteCarriesBothTags()
        {
            SelvelorDonglePostCompleteEventArgs postComplete = null;
            SelvelorRouterUpdatedEventArgs routerUpdated = null;
            _driver.SelvelorDonglePostComplete += (s, a) => postComplete = a;
            _router.RouterUpdated += (s, a) => routerUpdated = a;

            _transport.Receive(Modem(ModemCmd.MODEM_CMD_ENABLE_MODEM));
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_POST_BEGIN));
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_PUBLISH_OPEN, OpenJson));
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_PUBLISH_DATA, DataJson("qrvM3e4BxAEEAQIDBBAgMA==")));
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_PUBLISH_DATA, DataJson("qrvM3e4CtQICCgtV")));
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_PUBLISH_COMPLETE));

            // One ACK for each received frame: no PostTableInterval is set, so enable is acked
            // directly too.
            WaitFor(() => SentAcks() == 6);
            Assert.Equal("A1B2C3D4E5F6", routerUpdated.Message.router_mac);
            Assert.Equal("A1B2C3D4E5F6", _driver.MAC);
            Assert.Equal(2, _driver.DeviceCount);
            // The expected values follow the node tag layout: the six address bytes as MAC, the
            // signed RSSI byte, and UID and DAT hex joined by a space.
            Assert.Equal(new[] { ("AABBCCDDEE01", -60, "01020304 102030"), ("AABBCCDDEE02", -75, "0A0B 55") },
                         postComplete.RouterEntries.Select(e => (e.MAC, e.RSSI, e.Data)));
            lock (_states)
                Assert.Contains(DongleState.PublishComplete, _states);
        }

        [Fact]
        public void CrcFailureRaisesDriverError()
        {
            SelvelorDongleDriverErrorEventArgs error = null;
            _driver.SelvelorDongleDriverError += (s, a) => error = a;
            byte[] corrupted = (byte[])MacFrame.Clone();
            // Flips the first MAC byte, so the CRC check fails.
            corrupted[8] ^= 0xFF;

            _transport.Receive(corrupted);

            Assert.Equal(SelvelorDongleError.CRCFailed, error.Error);
            Assert.Equal(1, _driver.DongleDiagnosticInfo.ReceivedPacketCount);
            Assert.Equal(1, _driver.DongleDiagnosticInfo.PacketCRCErrorCount);

            // SOF-led chunks too short to hold a frame.
            _transport.Receive(new byte[] { 0xDA, 0x1F, 0x1F, 0x2E });
            _transport.Receive(new byte[] { 0xDA, 0x00, 0x00, 0x1F, 0x1F, 0x2E });
            // Each short chunk counts as one more CRC error, taking the count from 1 to 3.
            Assert.Equal(3, _driver.DongleDiagnosticInfo.PacketCRCErrorCount);
        }

        [Theory]
        [InlineData(19)]   // one read
        [InlineData(17)]   // split inside the EOL, between reads
        public void MacFrameSetsMac(int firstReadLength)
        {
            // With 17, the first read ends with the CRC's last 1F and the EOL's first 1F, and the
            // second read holds the rest; with 19, the second read is empty.
            _transport.Receive(MacFrame[..firstReadLength]);
            _transport.Receive(MacFrame[firstReadLength..]);

            Assert.Equal("11:22:33:44:55:4D", _driver.MAC);
        }

        [Fact]
        public void BytesWithoutSofAreDropped()
        {
            bool errorRaised = false;
            _driver.SelvelorDongleDriverError += (s, a) => errorRaised = true;

            // These bytes carry an EOL but no SOF, so they are discarded without an error and are
            // not counted as a received packet.
            _transport.Receive(new byte[] { 0x01, 0x02, 0x1F, 0x1F, 0x2E });
            _transport.Receive(MacFrame);

            Assert.False(errorRaised);
            Assert.Equal(1, _driver.DongleDiagnosticInfo.ReceivedPacketCount);
            Assert.Equal("11:22:33:44:55:4D", _driver.MAC);
        }

        [Theory]
        [InlineData("not Base64!")]
        [InlineData("qrvM3e4DxAEEAQ==")]   // UID length 4 with one UID byte
        public void UndecodableDevDataIsDropped(string devData)
        {
            _transport.Receive(Modem(ModemCmd.MODEM_CMD_PUBLISH_DATA, DataJson(devData)));

            Assert.Empty(_router.Entries);
            // The frame still counts as received, but its dev_data yields no router entry.
            Assert.Equal(1, _driver.DongleDiagnosticInfo.ReceivedPacketCount);
        }
    }
}
