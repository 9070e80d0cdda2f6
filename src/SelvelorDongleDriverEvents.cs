/*
 * Declares the handler delegate types, each taking the sender as object plus its own event-args
 * type, for acknowledgements, MAC reports, publish data and publish open messages, responses,
 * device frames, driver errors and router updates.
 */
namespace ZenleMex
{
    public delegate void SelvelorDongleAckNackReceivedEventHandler(object sender, SelvelorDongleAckNackReceivedEventArgs e);
    public delegate void SelvelorDongleMacReceivedEventHandler(object sender, SelvelorDongleMacReceivedEventArgs e);
    public delegate void SelvelorDonglePublishDataMsgReceivedEventHandler(object sender, SelvelorDonglePublishDataMsgReceivedEventArgs e);
    public delegate void SelvelorDonglePublishOpenMsgReceivedEventHandler(object sender, SelvelorDonglePublishOpenMsgReceivedEventArgs e);
    public delegate void SelvelorDongleResponseReceivedEventHandler(object sender, SelvelorDongleResponseReceivedEventArgs e);
    public delegate void DeviceComFrameReceivedEventHandler(object sender, DeviceComFrameReceivedEventArgs e);
    public delegate void SelvelorDongleDriverErrorEventHandler(object sender, SelvelorDongleDriverErrorEventArgs e);
    /// <summary>
    /// SelvelorRouter exposes its update event as
    /// EventHandler&lt;SelvelorRouterUpdatedEventArgs&gt; rather than through this delegate.
    /// </summary>
    public delegate void SelvelorRouterUpdatedEventHandler(object sender, SelvelorRouterUpdatedEventArgs e);
}
