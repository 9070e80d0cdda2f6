/*
 * Carries the NodeTag decoded from a publish-data message's base64 dev_data field.
 */
using System;
using static NodeTagFrameworkLibrary.NodeTagFramework;

namespace ZenleMex
{
    public class SelvelorDonglePublishDataMsgReceivedEventArgs : EventArgs
    {
        public SelvelorDonglePublishDataMsgReceivedEventArgs(NodeTag nodeTag)
        {
            NodeTag = nodeTag;
        }

        public NodeTag NodeTag { get; private set; } = null;
    }
}
