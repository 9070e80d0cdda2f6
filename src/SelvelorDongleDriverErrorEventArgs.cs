/*
 * Pairs a driver error code with an optional message object, which is null when the caller passes
 * none.
 */
using System;

namespace ZenleMex
{
    public class SelvelorDongleDriverErrorEventArgs : EventArgs
    {
        public SelvelorDongleDriverErrorEventArgs(SelvelorDongleDriver.SelvelorDongleError error, object message = null)
        {
            Error = error;
            Message = message;
        }

        public SelvelorDongleDriver.SelvelorDongleError Error { get; private set; }

        public object Message { get; private set; }
    }
}
