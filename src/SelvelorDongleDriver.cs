/*
 * Drives a serial-attached dongle through a framed request and acknowledge protocol. Outgoing
 * frames carry a start byte, sequence number, length, type, payload, CRC and an end-of-line
 * sequence; incoming bytes collect in a ring buffer until that end sequence appears, then are
 * checked and passed to a frame observer. The observer's callbacks turn received modem commands
 * and publish messages into triggers on an asynchronous state machine, whose state handlers reply
 * with ACK frames or commands and arm timeouts. A publish cycle of PostBegin, PublishOpen,
 * PublishData and PublishComplete fills a router table that is handed out as deep copies when the
 * cycle ends, and failures lead back to a modem reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Reactive.Linq;
using SelvelorToolsLibrary;
using LoggerLibrary;
using StateMachineLibrary;
using Newtonsoft.Json.Linq;
using SerialPortLibrary;

namespace ZenleMex
{
    /// <summary>
    /// The constructor wires everything and starts the protocol straight away, so an instance
    /// begins talking to the dongle as soon as it exists. All received bytes reach it through the
    /// transport's BytesReceived event, and all state changes are mirrored into BLEDongleState for
    /// binding.
    /// </summary>
    public class SelvelorDongleDriver : INotifyPropertyChanged
    {
        #region members
        // -------------------------------------
        // Framing variables / constants.
        private static byte SOF = 0xDA;                                                                // Device com frame start of frame byte (sync field).
        // 0x1F1F2E is a unique (unused) sequence not found anywhere in the packet
        // (including values that would comprise the length field in the packet).
        private static byte[] EOL_SEQ = { 0x1F, 0x1F, 0x2E };                                          // End Of Line sync sequence.

        // -------------------------------------
        // Firmware constants.
        private static int FW_TX_BUFF_SIZE = 326 + 4; /* DeviceComFrame[325] + CRC[2] + PKT_DELIMITER[0x1F,0x1F,0x2E] */

        // -------------------------------------
        // State Machine Variables.

        // Default Async time delays
        static TimeSpan RESET_CMD_TIMEOUT = TimeSpan.FromSeconds(2);
        /// <summary>
        /// A value of -1 ms is the same as Timeout.InfiniteTimeSpan, so waits armed with it have no
        /// deadline; initState and parkState use it.
        /// </summary>
        static TimeSpan INDEFINATE_TIMEOUT = TimeSpan.FromMilliseconds(-1);
        static TimeSpan POST_ACK_TX_TIMEOUT = TimeSpan.FromSeconds(5);
        static TimeSpan TIMEOUT_TO_MODEM_RESET_DELAY = TimeSpan.FromSeconds(5);
        static TimeSpan TX_FAIL_TO_MODEM_RESET_DELAY = TimeSpan.FromSeconds(1);
        static TimeSpan INTER_FRAME_MIN_DELAY = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Same 250 ms as INTER_FRAME_MIN_DELAY.
        /// </summary>
        static TimeSpan DEVICECOM_FRAME_RX_TO_ACK_TX_DELAY = INTER_FRAME_MIN_DELAY;

        /// <summary>
        /// Receives every CRC-checked frame through the Rx subscription made in
        /// initDeviceComFrameObserver and raises the typed callbacks that feed the state machine.
        /// </summary>
        DeviceComFrameObserver _deviceComFrameObserver;
        /// <summary>
        /// The public field and the SelvelorDongleDriverError accessor below share this one
        /// delegate. It is raised when a received frame fails its CRC check.
        /// </summary>
        public EventHandler<SelvelorDongleDriverErrorEventArgs> OnSelvelorDongleDriverError;
        /// <summary>
        /// Backing delegate of the private DeviceComFrameReceived event. extractDeviceComFrame
        /// invokes it once per CRC-valid frame, and its subscriber is the
        /// Observable.FromEventPattern pipeline.
        /// </summary>
        EventHandler<DeviceComFrameReceivedEventArgs> deviceComFrameReceived;

        public event EventHandler<SelvelorDongleDriverErrorEventArgs> SelvelorDongleDriverError
        {
            add { OnSelvelorDongleDriverError += value; }
            remove { OnSelvelorDongleDriverError -= value; }
        }

        event EventHandler<DeviceComFrameReceivedEventArgs> DeviceComFrameReceived
        {
            add { deviceComFrameReceived += value; }
            remove { deviceComFrameReceived -= value; }
        }

        /// <summary>
        /// Holds the value BLEDongleState had before its last assignment, because the private
        /// setter copies the old value here first.
        /// </summary>
        public DongleState LastBLEDongleState { get; private set; } = DongleState.Unknown;

        StateMachineAsync<State, Trigger, StateMachineStateArg> _sm;

        // Note: The ARM processor stores multi-byte variables in little endian order.
        //       Multi-byte variables are not aligned at 2 or 4 byte boundaries since GCC (used to compile the software for this
        //       processor align all data on a byte boundary by default.  For more information see the following URL:
        //       http://www.nxp.com/docs/en/application-note/AN4861.pdf 


        private readonly SelvelorDongleSerialTransport _serialTransport = null;
        private readonly Logger _logger = null;
        /// <summary>
        /// Stamped into every outgoing frame and advanced only after a complete write. As a byte it
        /// wraps from 0xFF to 0x00 in the default unchecked context.
        /// </summary>
        private byte _sequenceNumber = 0x00;
        /// <summary>
        /// Position reached in EOL_SEQ by the bytes seen so far. It lives in a field so matching
        /// can carry on across Parse calls.
        /// </summary>
        private Int32 _eolIndex = 0;
        /// <summary>
        /// Sized to FW_TX_BUFF_SIZE so it can hold one full firmware frame. It is drained
        /// completely each time an EOL sequence ends.
        /// </summary>
        private RingBuffer<byte> _rxRingBuffer = new RingBuffer<byte>(FW_TX_BUFF_SIZE);

        private readonly SelvelorRouter _router = null;
        /// <summary>
        /// Set when a publish cycle completes, and read on the next PublishOpen so the router table
        /// is emptied only when a new cycle starts, not while the completed one is being reported.
        /// </summary>
        Boolean clearRouterTbl = false;

        CancellationTokenSourceMgr<TokenKey> _ctsMgr = null;

        /// <summary>
        /// Read as milliseconds by publishCompleteState and sent to the dongle as four bytes by
        /// setPostTableIntervalState.
        /// </summary>
        uint _postTableInterval = 0;

        enum TokenKey : byte
        { Run }

        #endregion

        #region constructors

        /// <summary>
        /// The order matters: the observer must exist before initStateMachine subscribes to its
        /// AckNackReceived event, and the state machine must be running before the transport opens
        /// and Trigger.Success moves it from Init to ModemReset.
        /// </summary>
        public SelvelorDongleDriver(SelvelorDongleSerialTransport serialTransport, SelvelorRouter router, Logger logger = null)
        {
            _logger = logger;
            _logger?.SetLogHeader("SelvelorDongleDriver");

            _router = router;

            _serialTransport = serialTransport;                                          // Use serial port for communications with router.
            // Subscribing before Open means bytes that arrive as soon as the port opens are parsed
            // as well.
            _serialTransport.BytesReceived += (s, a) =>
            {
                Parse(a.ReceivedBytes);
            };

            _ctsMgr = new CancellationTokenSourceMgr<TokenKey>();

            initDeviceComFrameObserver();

            MAC = string.Empty;
            DongleDiagnosticInfo = new DiagnosticInfo();
            initStateMachine();

            // Once open, the Success trigger leaves Init, and the ModemReset handler sends the
            // first MODEM_CMD_RESET.
            _serialTransport.Open();
            _sm.FireExternal(this, Trigger.Success);
        }

        #endregion

        #region properties

        public string MAC { get; private set; }
        public Double Latitude { get; private set; }
        public Double Longitude { get; private set; }
        public int DeviceCount { get; private set; }
        public DiagnosticInfo DongleDiagnosticInfo { get; private set; }
        /// <summary>
        /// Every set raises PropertyChanged, even with an unchanged value. The handler added in
        /// initStateMachine then flags the interval for sending to the dongle the next time
        /// ModemEnabled runs.
        /// </summary>
        public UInt32 PostTableInterval { 
            get { return _postTableInterval; }
            set { _postTableInterval = value; OnPropertyChanged("PostTableInterval"); }
        }

        DongleState _dongleState = DongleState.Unknown;

        public DongleState BLEDongleState
        {
            get { return _dongleState; }
            // The old value is copied to LastBLEDongleState before it is replaced, so listeners to
            // the change can compare the two.
            private set { LastBLEDongleState = _dongleState; _dongleState = value; OnPropertyChanged("BLEDongleState"); }
        }
        #endregion

        #region publicAPI
        /// <summary>
        /// Bytes are fed through one at a time, so a frame may be split across calls or several
        /// frames may arrive in one call. Each completed EOL sequence triggers extraction of
        /// whatever the ring buffer holds.
        /// </summary>
        public void Parse(byte [] ba)
        {
            foreach (byte b in ba)
            {
                _rxRingBuffer.Push(b);
                if (checkEolSequence(b))
                {
                    extractDeviceComFrame();
                }
            }
        }
        #endregion

        #region propertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region eventCallbacks

        /// <summary>
        /// Each data message adds its node tag to the router table before the trigger re-enters
        /// PublishData, which acknowledges it.
        /// </summary>
        private void _deviceComFrameObserver_PublishDataMessageReceived(object sender, SelvelorDonglePublishDataMsgReceivedEventArgs e)
        {
            _router.AddRouterEntry(e.NodeTag);
            _sm.FireExternal(this, Trigger.PublishDataFrameRxd);
        }

        /// <summary>
        /// A PublishOpen starts a new cycle. The table left by the last completed cycle is cleared
        /// first, and the dongle's MAC, position and device count are then refreshed from the
        /// message.
        /// </summary>
        private void _deviceComFrameObserver_PublishOpenMessageReceived(object sender, SelvelorDonglePublishOpenMsgReceivedEventArgs e)
        {
            if (clearRouterTbl)
            {
                _router.Entries.Clear();
                clearRouterTbl = false;
            }

            _router.AddOrReplacePublishOpenMsg(e.Message);
            MAC = e.Message.router_mac;
            Latitude = e.Message.router_lat;
            Longitude = e.Message.router_long;
            DeviceCount = e.Message.router_deviceCount;
            // SessionNumber starts at 1 in DiagnosticInfo, so the first cycle after start-up
            // reports 2.
            DongleDiagnosticInfo.SessionNumber++;

            LogInfo($"_deviceComFrameObserver_PublishOpenMessageReceived: 'MODEM_CMD_PUBLISH_OPEN' frame Device Count: {DeviceCount}");

            _sm.FireExternal(this, Trigger.PublishOpenFrameRxd);
        }

        /// <summary>
        /// Maps modem commands to state machine triggers. MODEM_CMD_ATTENTION and any command not
        /// listed are ignored, apart from the console line.
        /// </summary>
        private void _deviceComFrameObserver_ModemResponseReceived(object sender, SelvelorDongleResponseReceivedEventArgs e)
        {
            Console.WriteLine($" Modem command {e.ModemCmd}");
            switch (e.ModemCmd)
            {
                case DeviceComProtocol.ModemCmd.MODEM_CMD_IDLE:
                    {
                        _sm.FireExternal(this, Trigger.ModemIdleFrameRxd);
                    }
                    break;

                case DeviceComProtocol.ModemCmd.MODEM_CMD_ENABLE_MODEM:
                    {
                        _sm.FireExternal(this, Trigger.ModemEnableFrameRxd);
                    }
                    break;

                case DeviceComProtocol.ModemCmd.MODEM_CMD_POST_BEGIN:
                    {
                        _sm.FireExternal(this, Trigger.PostBeginFrameRxd);
                    }
                    break;

                case DeviceComProtocol.ModemCmd.MODEM_CMD_PUBLISH_COMPLETE:
                    {
                        // Subscribers get deep copies of the table. The table itself is only
                        // marked for clearing, and the clearing happens when the next PublishOpen
                        // arrives.
                        OnSelvelorDonglePostComplete(new SelvelorDonglePostCompleteEventArgs(_router.Entries));
                        clearRouterTbl = true;

                        _sm.FireExternal(this, Trigger.PublishCompleteFrameRxd);
                    }
                    break;

                case DeviceComProtocol.ModemCmd.MODEM_CMD_ATTENTION:
                    {
                    }
                    break;
            }
        }

        #endregion
        #region private

        /// <summary>
        /// Builds and writes an ACK or NAK frame. For example, with a sequence number of 5 the
        /// bytes are DA, 05, the two size bytes for 4, the type byte, 00, two CRC bytes and 1F 1F
        /// 2E: eleven bytes in all.
        /// </summary>
        private async Task<SelvelorDongleError> sendResponseAsync(bool ack)
        {
            SelvelorDongleError err = SelvelorDongleError.None;

            IEnumerable<byte> ba = Enumerable.Empty<byte>();
            // The frame type answers with ACK or NAK. The single payload byte stays zero.
            var response = ack ? DeviceComProtocol.DeviceComFrameType.DEVICECOM_ACK : DeviceComProtocol.DeviceComFrameType.DEVICECOM_NAK;
            var mf_payload = new byte[1];

            // The size counts the sequence, size and type fields (3 bytes) plus the payload, so a
            // one-byte payload gives 4. The start byte, CRC and EOL are not included.
            ushort size = (UInt16)(3 + mf_payload.Length);

            ba = ba.Append(SOF).Append(_sequenceNumber).Concat(BitConverter.GetBytes(size)).Append((byte)response).Concat(mf_payload);
            // The CRC covers everything after the start byte, which is the same span checkCrc
            // verifies on received frames. Both the CRC and the size use BitConverter byte order.
            ba = ba.Concat(BitConverter.GetBytes(SelvelorDongleTools.CCITT_CRC16(ba.Skip(1).ToArray()))).Concat(EOL_SEQ);

            int bytesWritten = await modemWriteAsync(ba.ToArray());

            // modemWriteAsync reports 0 bytes on any failure, so a closed port or an exception
            // shows up here as IncompleteTx.
            if (bytesWritten == ba.ToArray().Length)
                _sequenceNumber++;
            else
            {
                err = SelvelorDongleError.IncompleteTx;
            }

            return err;
        }

        /// <summary>
        /// Sends a modem command wrapped in a DEVICECOM_BLOB frame. The command and its optional
        /// payload are first packed by ModemFrame.BuildModemFrameByteArray, and the outer frame is
        /// then built the same way as in sendResponseAsync.
        /// </summary>
        private async Task<SelvelorDongleError> sendCommandAsync(DeviceComProtocol.ModemCmd cmd,
                                                               byte [] payload = null)
        {
            SelvelorDongleError err = SelvelorDongleError.None;

            var mf_payload = DeviceComProtocol.ModemFrame.BuildModemFrameByteArray(cmd,
                                                                                   payload);

            IEnumerable<byte> ba = Enumerable.Empty<byte>();
            var response = (byte)DeviceComProtocol.DeviceComFrameType.DEVICECOM_BLOB;

            ushort size = (UInt16)(3 + mf_payload.Length);

            ba = ba.Append(SOF).Append(_sequenceNumber).Concat(BitConverter.GetBytes(size)).Append(response).Concat(mf_payload);
            ba = ba.Concat(BitConverter.GetBytes(SelvelorDongleTools.CCITT_CRC16(ba.Skip(1).ToArray()))).Concat(EOL_SEQ);

            int bytesWritten = 0;
            try
            {
                bytesWritten = await modemWriteAsync(ba.ToArray());
            }
            catch (Exception e)
            {
                LogError("SendCommandAsync: Exception thrown: " + e.Message);
            }

            if (bytesWritten == ba.ToArray().Length)
            {
                _sequenceNumber++;
                LogInfo($"SendCommandAsync: ModemCmd \'{cmd}\'!");
            }
            else
            {
                err = SelvelorDongleError.IncompleteTx;
                LogError($"SendCommandAsync: Failed to transmit ModemCmd \'{cmd}\'.");
            }

            return err;
        }

        /// <summary>
        /// Returns the number of bytes the transport reports written, or 0 when the transport is
        /// null, closed, or throws. Exceptions are logged here and not passed on, so callers only
        /// need to compare the count.
        /// </summary>
        private async Task<int> modemWriteAsync(Byte[] txBuf)
        {
            int bytesWritten = 0;
            try
            {
                if (_serialTransport != null)
                {
                    if (_serialTransport.IsOpen)
                        bytesWritten = await _serialTransport.WriteBytesAsync(txBuf, CancellationToken.None);
                    else
                        LogError("modemWriteAsync: Serial transport is closed, cannot write!");
                }
            }
            catch (Exception ex)
            {
                LogError("modemWriteAsync: Exception: " + ex.Message);
            }

            return bytesWritten;
        }

        /// <summary>
        /// Bridges the private DeviceComFrameReceived event into an IObservable and subscribes the
        /// frame observer to it. The observer's callbacks are attached before the Subscribe call.
        /// </summary>
        private void initDeviceComFrameObserver()
        {
            IObservable<System.Reactive.EventPattern<DeviceComFrameReceivedEventArgs>> dongleFramePublisher =
                Observable.FromEventPattern<DeviceComFrameReceivedEventArgs>
                                                                            (h => DeviceComFrameReceived += h.Invoke,
                                                                             h => DeviceComFrameReceived -= h.Invoke);

            _deviceComFrameObserver = new DeviceComFrameObserver(_logger);

            _deviceComFrameObserver.DongleMacReceived += (object sender, SelvelorDongleMacReceivedEventArgs e) =>
            {
                // The MAC from a dedicated MAC frame is stored as hex text. A later PublishOpen
                // message overwrites it with router_mac.
                MAC = SelvelorToolsLibrary.ByteArrayTools.ToHexString(e.MAC, true);
            };

            _deviceComFrameObserver.ModemResponseReceived += _deviceComFrameObserver_ModemResponseReceived;
            _deviceComFrameObserver.PublishOpenMessageReceived += _deviceComFrameObserver_PublishOpenMessageReceived;
            _deviceComFrameObserver.PublishDataMessageReceived += _deviceComFrameObserver_PublishDataMessageReceived;

            // This is the only subscriber to DeviceComFrameReceived, so it must be in place before
            // any bytes are parsed.
            dongleFramePublisher.Subscribe(_deviceComFrameObserver);
        }
        /// <summary>
        /// Returns true only on the byte that completes EOL_SEQ. For example, 1F then 2E moves the
        /// index to 1 and then resets it to 0, because 2E is neither the expected 1F nor the first
        /// EOL byte.
        /// </summary>
        private Boolean checkEolSequence(byte b)
        {
            Boolean eol = false;
            // _eolIndex persists across Parse calls, so an EOL sequence split between two serial
            // reads is still recognised. On a mismatch, matching restarts from the first EOL
            // byte, except that a byte equal to the first EOL byte keeps the match in place (1F
            // before 1F 1F 2E, as when the CRC ends in 1F).
            if (EOL_SEQ[_eolIndex] == b)
            {
                if (++_eolIndex == EOL_SEQ.Length)
                {
                    _eolIndex = 0; /* Always initialize for the next packet. */
                    eol = true;
                }
            }
            else if (b != EOL_SEQ[0])
            {
                _eolIndex = 0;
            }
            return eol;
        }

        private Boolean checkCrc(byte[] ba)
        {
            // A chunk shorter than sequence, size, type and CRC (6 bytes) cannot be a frame.
            if (ba.Length < 6)
                return false;
            // The trailing two bytes are read in BitConverter order, matching how sendCommandAsync
            // and sendResponseAsync append their CRC.
            UInt16 rxCrc = BitConverter.ToUInt16(ba, ba.Length - 2);
            UInt16 computedCrc = SelvelorDongleTools.CCITT_CRC16(ba.SkipLast<Byte>(2).ToArray());
            return (computedCrc == rxCrc);
        }

        /// <summary>
        /// Drains the entire ring buffer into one chunk, so any bytes before a frame's start byte
        /// end up in the same chunk. The chunk is only treated as a frame if its first byte is SOF;
        /// otherwise it is dropped without counting or logging.
        /// </summary>
        private void extractDeviceComFrame()
        {
            IEnumerable<byte> observableBytes = Enumerable.Empty<byte>();

            while (_rxRingBuffer.BufferOccupancy != 0)
            {
                observableBytes = observableBytes.Append(_rxRingBuffer.Pop());
            }
            // At least the three EOL bytes are in the buffer when this runs, so First() has an
            // element.
            if (observableBytes.First() == SOF)
            {
                // Drops the start byte and the EOL sequence, leaving sequence through CRC. For an
                // 11-byte ACK, Take(11 - 3 - 1) keeps 7 bytes.
                byte [] rxBytes = observableBytes.Skip(1).Take(observableBytes.Count() - EOL_SEQ.Length - 1).ToArray();
                // The count rises for every chunk that starts with SOF, whether or not its CRC
                // passes, so it is the denominator of PacketErrorRate.
                DongleDiagnosticInfo.ReceivedPacketCount++;

                if (checkCrc(rxBytes))
                    deviceComFrameReceived(this, new DeviceComFrameReceivedEventArgs(new DeviceComProtocol.DeviceComFrame[] { new DeviceComProtocol.DeviceComFrame(rxBytes) }));
                else
                {
                    DongleDiagnosticInfo.PacketCRCErrorCount++;
                    LogError($"extractDeviceComFrame: CRC check failed");
                    OnSelvelorDongleDriverError?.Invoke(this, new SelvelorDongleDriverErrorEventArgs(SelvelorDongleError.CRCFailed, null));
                }
            }

        }
        private void LogError(String error)
        {
            _logger?.LogError(error);
        }

        private void LogInfo(String info)
        {
            _logger?.LogInfo(info);
        }
        /// <summary>
        /// Writes each byte as two lowercase hex digits followed by a space, so { 0xDA, 0x01 }
        /// gives "da 01 " with a trailing space.
        /// </summary>
        public static string ByteArrayToHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2} ", b);

            return hex.ToString();
        }

        #endregion

        #region events
        /// <summary>
        /// Failure is pinned to 0xFFFF, and the other values count up from 0.
        /// </summary>
        public enum SelvelorDongleError : ushort { None, IncompleteTx, ResponseTimeout, CRCFailed, Failure = 0xFFFF}

        public delegate void SelvelorDonglePostCompleteEventHandler(object sender, SelvelorDonglePostCompleteEventArgs args);
        public event SelvelorDonglePostCompleteEventHandler SelvelorDonglePostComplete;
        /// <summary>
        /// The handler is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot clear it.
        /// </summary>
        private void OnSelvelorDonglePostComplete(SelvelorDonglePostCompleteEventArgs args)
        {
            SelvelorDonglePostCompleteEventHandler handler = this.SelvelorDonglePostComplete;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        #endregion
        #region StateMachine

        /// <summary>
        /// Registers one handler per state, declares the permitted transitions, hooks the flag and
        /// ACK sources, and starts the machine. Every active state sends Failure to ModemReset and
        /// ModemTimedOut to ModemTimeout, which goes back to ModemReset on Success.
        /// </summary>
        private void initStateMachine()
        {
            _sm = new StateMachineAsync<State, Trigger, SelvelorDongleDriver.StateMachineStateArg>("DongleStateMachine",
                                                  State.Init,
                                                  new StateMachineStateArg(),
                                                  _logger);


            _sm.RegisterState(State.Init, initState);
            _sm.RegisterState(State.ModemReset, resetDongleState);
            _sm.RegisterState(State.ModemEnabled, modemEnabledState);
            _sm.RegisterState(State.ModemIdle, modemIdleState);
            _sm.RegisterState(State.PostBegin, postBeginState);
            _sm.RegisterState(State.PublishOpen, publishOpenState);
            _sm.RegisterState(State.PublishData, publishDataState);
            _sm.RegisterState(State.PublishComplete, publishCompleteState);
            _sm.RegisterState(State.SetPostTableInterval, setPostTableIntervalState);
            _sm.RegisterState(State.HandleAckNackFrame, handleAckNackState);
            _sm.RegisterState(State.Park, parkState);
            _sm.RegisterState(State.ModemTimeout, modemTimeoutState);

            // Init only leaves on Success, which the constructor fires after opening the port.
            _sm.ConfigureState(State.Init)
                .Permit(Trigger.Success, State.ModemReset);

            _sm.ConfigureState(State.ModemReset)
                .Permit(Trigger.ModemIdleFrameRxd, State.ModemIdle)
                .Permit(Trigger.ModemEnableFrameRxd, State.ModemEnabled)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.ModemEnabled)
                .Permit(Trigger.PostBeginFrameRxd, State.PostBegin)
                .Permit(Trigger.UpdatePostTableInterval, State.SetPostTableInterval)          // track changes to the post table interval
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.PostBegin)
                .Permit(Trigger.PublishOpenFrameRxd, State.PublishOpen)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.PublishOpen)
                .Permit(Trigger.PublishDataFrameRxd, State.PublishData)
                .Permit(Trigger.PublishCompleteFrameRxd, State.PublishComplete)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            // The self-transition lets each further data frame re-enter PublishData and be
            // acknowledged.
            _sm.ConfigureState(State.PublishData)
                .Permit(Trigger.PublishCompleteFrameRxd, State.PublishComplete)
                .Permit(Trigger.PublishDataFrameRxd, State.PublishData)        // stay local
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            // From PublishComplete the next PostBegin frame starts the following cycle without a
            // reset.
            _sm.ConfigureState(State.PublishComplete)
                .Permit(Trigger.PostBeginFrameRxd, State.PostBegin)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.SetPostTableInterval)
                .Permit(Trigger.AckFrameRxd, State.HandleAckNackFrame)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.HandleAckNackFrame)
                .Permit(Trigger.UpdatePostTableIntervalComplete, State.ModemEnabled)
                .Permit(Trigger.Failure, State.ModemReset)
                .Permit(Trigger.ModemTimedOut, State.ModemTimeout);

            _sm.ConfigureState(State.Park)
                .Permit(Trigger.ExitPark, State.ModemReset);

            _sm.ConfigureState(State.ModemTimeout)
                .Permit(Trigger.Success, State.ModemReset);

            // Raising the flag here, rather than sending at once, defers the interval command
            // until the machine next enters ModemEnabled.
            PropertyChanged += (s, a) =>
            {
                if (String.Equals(a.PropertyName, "PostTableInterval"))
                {
                    _sm.HostStateArg.UpdatePostTableInterval = true;
                }
            };

            // NAKs are ignored. An ACK stores the modem response on the shared argument and fires
            // AckFrameRxd, which only SetPostTableInterval permits.
            _deviceComFrameObserver.AckNackReceived += (s, a) =>
            {
                if (a.IsAck)
                {
                    _sm.HostStateArg.ModemResponse = a.ModemResponse;
                    _sm.FireExternal(this, Trigger.AckFrameRxd);
                }
            };
            _sm.PropertyChanged += _sm_PropertyChanged;

            // Run comes last, once every state, transition and subscription is in place.
            _sm.Run();
        }

        /// <summary>
        /// Translates the internal state into the public DongleState. Init, HandleAckNackFrame and
        /// Park have no case, so BLEDongleState keeps its earlier value in those states.
        /// </summary>
        private void _sm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(String.Equals(e.PropertyName, "State"))
            {
                switch (_sm.State)
                {
                    case State.ModemReset:
                        BLEDongleState = DongleState.Reset;
                        break;

                    case State.ModemEnabled:
                        BLEDongleState = DongleState.Enabled;
                        break;

                    case State.ModemIdle:
                        BLEDongleState = DongleState.Idle;
                        break;

                    case State.PostBegin:
                        BLEDongleState = DongleState.PostBegin;
                        break;

                    case State.PublishOpen:
                        BLEDongleState = DongleState.PublishOpen;
                        break;

                    case State.PublishData:
                        BLEDongleState = DongleState.PublishData;
                        break;

                    case State.PublishComplete:
                        BLEDongleState = DongleState.PublishComplete;
                        break;

                    case State.SetPostTableInterval:
                        BLEDongleState = DongleState.UpdatePostTableInterval;
                        break;

                    case State.ModemTimeout:
                        BLEDongleState = DongleState.Timeout;
                        break;
                }
            }
        }
        /// <summary>
        /// Waits with no deadline; the constructor's Success trigger moves the machine on.
        /// </summary>
        private Task initState(StateMachineStateArg arg)
        {
            _sm.AwaitExternalTrigger(INDEFINATE_TIMEOUT, Trigger.Failure);

            // No op
            return Task.CompletedTask;
        }

        private async Task resetDongleState(StateMachineStateArg arg)
        {
            // The dongle's IDLE or ENABLE reply is awaited for RESET_CMD_TIMEOUT. Without it the
            // state times out and goes through ModemTimeout back to ModemReset.
            _sm.AwaitExternalTrigger(RESET_CMD_TIMEOUT, Trigger.ModemTimedOut);

            SelvelorDongleError err;
            if ((err = await sendCommandAsync(DeviceComProtocol.ModemCmd.MODEM_CMD_RESET)) != SelvelorDongleError.None)
            {
                LogError($"resetDongleState: sendResponseAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
                // After a failed reset send, the interval is flagged so it is sent again once the
                // modem is enabled.
                arg.UpdatePostTableInterval = true;
            }
        }
        private Task modemIdleState(StateMachineStateArg arg)
        {
            // No op.
            return Task.CompletedTask;
        }

        /// <summary>
        /// With the interval flag set, the machine moves to SetPostTableInterval after the 250 ms
        /// inter-frame gap and sends no ACK. Otherwise it acknowledges the ENABLE frame and waits
        /// up to POST_ACK_TX_TIMEOUT for a PostBegin.
        /// </summary>
        private async Task modemEnabledState(StateMachineStateArg arg)
        {
            if(arg.UpdatePostTableInterval)
            {
                _sm.Fire(Trigger.UpdatePostTableInterval, INTER_FRAME_MIN_DELAY);
            } else
            {
                _sm.AwaitExternalTrigger(POST_ACK_TX_TIMEOUT, Trigger.ModemTimedOut);

                SelvelorDongleError err;
                if ((err = await sendResponseAsync(true)) != SelvelorDongleError.None)
                {
                    LogError($"modemEnabledState: sendResponseAsync error: {err.ToString()}");
                    _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
                }
            }
        }

        /// <summary>
        /// Acknowledges the PostBegin frame, then waits up to POST_ACK_TX_TIMEOUT for the
        /// PublishOpen message.
        /// </summary>
        private async Task postBeginState(StateMachineStateArg arg)
        {
            _sm.AwaitExternalTrigger(POST_ACK_TX_TIMEOUT, Trigger.ModemTimedOut);

            SelvelorDongleError err;
            if ((err = await sendResponseAsync(true)) != SelvelorDongleError.None)
            {
                LogError($"postBeginState: sendResponseAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
            }
        }

        private async Task publishOpenState(StateMachineStateArg arg)
        {
            _sm.AwaitExternalTrigger(POST_ACK_TX_TIMEOUT, Trigger.ModemTimedOut);
            SelvelorDongleError err;
            if ((err = await sendResponseAsync(true)) != SelvelorDongleError.None)
            {
                LogError($"publishOpenState: sendResponseAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
            }
        }

        private async Task publishDataState(StateMachineStateArg arg)
        {
            _sm.AwaitExternalTrigger(POST_ACK_TX_TIMEOUT, Trigger.ModemTimedOut);

            SelvelorDongleError err;
            if ((err = await sendResponseAsync(true)) != SelvelorDongleError.None)
            {
                LogError($"publishDataState: sendResponseAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
            }
        }

        private async Task publishCompleteState(StateMachineStateArg arg)
        {
            // The wait is 20 percent longer than the post interval, in milliseconds. For example,
            // 60000 gives 72000 ms, so the next PostBegin has margin to arrive; an interval of 0
            // gives a zero span.
            var timeout = TimeSpan.FromMilliseconds(PostTableInterval * 1.20);
            _sm.AwaitExternalTrigger(timeout, Trigger.ModemTimedOut);

            SelvelorDongleError err;
            if ((err = await sendResponseAsync(true)) != SelvelorDongleError.None)
            {
                LogError($"publishCompleteState: sendResponseAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
            }
        }

        /// <summary>
        /// Sends the stored interval as a MODEM_CMD_SET_POST_INTERVAL command and waits for the ACK
        /// that moves the machine to HandleAckNackFrame.
        /// </summary>
        private async Task setPostTableIntervalState(StateMachineStateArg arg)
        {
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed. Consider applying the 'await' operator to the result of the call.
            _sm.AwaitExternalTrigger(POST_ACK_TX_TIMEOUT, Trigger.ModemTimedOut);
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed. Consider applying the 'await' operator to the result of the call.
            SelvelorDongleError err;
            // The value goes out as four bytes in BitConverter order.
            if ((err = await sendCommandAsync(DeviceComProtocol.ModemCmd.MODEM_CMD_SET_POST_INTERVAL, BitConverter.GetBytes(PostTableInterval))) != SelvelorDongleError.None)
            {
                LogError($"setPostTableIntervalState: sendCommandAsync error: {err.ToString()}");
                _sm.Fire(Trigger.Failure, TX_FAIL_TO_MODEM_RESET_DELAY);
            }
        }

        /// <summary>
        /// Only an ACK that followed SetPostTableInterval clears the flag and returns to
        /// ModemEnabled. For any other previous state, no trigger is fired here.
        /// </summary>
        private Task handleAckNackState(StateMachineStateArg arg)
        {
            if (_sm.LastState == State.SetPostTableInterval)
            {
                arg.UpdatePostTableInterval = false;
                _sm.Fire(Trigger.UpdatePostTableIntervalComplete);
            }
            return Task.CompletedTask;
        }

        private Task parkState(StateMachineStateArg arg)
        {
            // The interval is flagged so it is sent again after the machine leaves Park through
            // ModemReset.
            arg.UpdatePostTableInterval = true;
            _sm.AwaitExternalTrigger(INDEFINATE_TIMEOUT, Trigger.ModemTimedOut);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs which state timed out, then returns to ModemReset after a 5 s pause.
        /// </summary>
        private Task modemTimeoutState(StateMachineStateArg arg)
        {
            LogError($"modemTimeoutState: Timeout occured in '{_sm.LastState.ToString()}' state.");
            _sm.Fire(Trigger.Success, TIMEOUT_TO_MODEM_RESET_DELAY);

            return Task.CompletedTask;
        }

        // State Machine Trigger, States and StateArg
        public enum DongleState : byte { Unknown, Reset, Enabled, Idle, PostBegin, PublishOpen, PublishData, PublishComplete, UpdatePostTableInterval, Timeout }
        internal enum State : byte { Init, ModemReset, ModemEnabled, ModemIdle, PostBegin, PublishOpen,
                            PublishData, PublishComplete, SetPostTableInterval, HandleAckNackFrame,
                            Park, ModemTimeout}
        internal enum Trigger : byte { Success, ModemIdleFrameRxd, ModemEnableFrameRxd, PostBeginFrameRxd, PublishOpenFrameRxd,
                              PublishDataFrameRxd, PublishCompleteFrameRxd, UpdatePostTableInterval, AckFrameRxd,
                              UpdatePostTableIntervalComplete, ModemTimedOut, ExitPark, StartScan, Failure}
        /// <summary>
        /// One instance is shared by every state handler for the life of the machine.
        /// UpdatePostTableInterval is set by interval changes, by failed reset sends and by Park,
        /// and is cleared only in handleAckNackState.
        /// </summary>
        internal class StateMachineStateArg : HostStateArg
        {
            public Boolean UpdatePostTableInterval { get; set;} = false;
            public StateMachineStateArg() : base()
            {
            }

            public DeviceComProtocol.ModemResponse ModemResponse {get;set;}
            // Implement members of abstract base -- Not used here
            public override void OnAwaitExternalTrigger()
            {
            }

            public override void OnStateChange()
            {
            }

            public override void OnStateMachineReset()
            {
            }

            public override void OnStateRefresh()
            {
            }
        }
        #endregion

        /// <summary>
        /// Carries deep copies of the router entries, so clearing or changing the router table
        /// later leaves the reported entries unchanged.
        /// </summary>
        public class SelvelorDonglePostCompleteEventArgs : EventArgs
        {
            /// <summary>
            /// A List argument binds to this overload as the more specific match. Both overloads
            /// copy the entries the same way.
            /// </summary>
            public SelvelorDonglePostCompleteEventArgs(List<SelvelorRouter.RouterEntry> routerEntries)
            {
                this.RouterEntries = routerEntries.Select(re => re.DeepCopy()).ToList();
            }
            public SelvelorDonglePostCompleteEventArgs(IEnumerable<SelvelorRouter.RouterEntry> routerEntries)
            {
                this.RouterEntries = routerEntries.Select(re => re.DeepCopy()).ToList();
            }

            public List<SelvelorRouter.RouterEntry> RouterEntries { get; set; }
        }

        /// <summary>
        /// Counters for the receive path and publish sessions. The driver increments them directly
        /// and never resets them after construction.
        /// </summary>
        public class DiagnosticInfo
        {
            public DiagnosticInfo()
            {
                ResetDiagnosticInfo();
            }

            public Int32 SessionNumber {get;set;}
            /// <summary>
            /// Percentage of SOF-led chunks that failed the CRC check, for example 3 failures in
            /// 200 packets gives 1.5. It is 0 when nothing has been received, which avoids dividing
            /// by zero.
            /// </summary>
            public float PacketErrorRate => (ReceivedPacketCount == 0) ? 0.0f : ((float)PacketCRCErrorCount / (float)ReceivedPacketCount) * 100.0f;
            public Int32 ReceivedPacketCount {get;set;}
            public Int32 PacketCRCErrorCount { get;set;}

            /// <summary>
            /// SessionNumber restarts at 1, not 0, and both packet counters go back to zero.
            /// </summary>
            public void ResetDiagnosticInfo()
            {
                SessionNumber = 1;
                ReceivedPacketCount = 0;
                PacketCRCErrorCount = 0;
            }
        }
    }
}
