/*
 * Reports which modem command came back, for enable-modem, post-begin and publish-complete frames.
 */
using System;
using static ZenleMex.DeviceComProtocol;

namespace ZenleMex
{
    public class SelvelorDongleResponseReceivedEventArgs : EventArgs
    {
        public SelvelorDongleResponseReceivedEventArgs(ModemCmd modemCmd)
        {
            ModemCmd = modemCmd;
        }

        public ModemCmd ModemCmd { get; }
    }        
}
