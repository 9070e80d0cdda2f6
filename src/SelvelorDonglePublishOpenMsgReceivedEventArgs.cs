/*
 * Passes the parsed publish-open JSON message to subscribers of PublishOpenMessageReceived.
 */
using System;

namespace ZenleMex
{
    public class SelvelorDonglePublishOpenMsgReceivedEventArgs : EventArgs
    {
        public SelvelorDonglePublishOpenMsgReceivedEventArgs(SelvelorDongleJson.PublishOpenMessage msg)
        {
            Message = msg;
        }

        public SelvelorDongleJson.PublishOpenMessage Message { get; private set; }
    }
}
