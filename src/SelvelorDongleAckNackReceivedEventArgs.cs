/*
 * Tells subscribers whether a NAK or an ACK frame arrived, through IsAck, together with that
 * frame's decoded reason code and value byte.
 */
using System;
using static ZenleMex.DeviceComProtocol;

namespace ZenleMex
{
    public class SelvelorDongleAckNackReceivedEventArgs : EventArgs
    {
        public SelvelorDongleAckNackReceivedEventArgs(bool ack, ModemResponse modemResponse)
        {
            IsAck = ack;
            ModemResponse = modemResponse;
        }

        public bool IsAck { get; private set; } = false;

        public ModemResponse ModemResponse { get; private set; }
    }
}
