/*
 * Keeps the latest publish-open message describing one router, together with a list of entries for
 * the node tags seen under it. Replacing the message raises RouterUpdated with a local timestamp.
 * Tags passed to AddRouterEntry become RouterEntry objects whose display data comes from
 * RouterDataEntryFactory, and the ObservableCollection reports each addition to bound observers.
 */
using LoggerLibrary;
using SelvelorDevicesLibrary;
using SelvelorMRAPLibrary;
using SelvelorToolsLibrary;
using NodeTagFrameworkLibrary;
using System;
using System.Collections.ObjectModel;

namespace ZenleMex
{
    public class SelvelorRouterUpdatedEventArgs : EventArgs
    {
        public SelvelorRouterUpdatedEventArgs(DateTime timestamp, SelvelorDongleJson.PublishOpenMessage msg)
        {
            this.Timestamp = timestamp;
            this.Message = msg;
        }

        public DateTime Timestamp { get; private set; }
        public SelvelorDongleJson.PublishOpenMessage Message { get; private set; }
    }

    public class SelvelorRouter
    {
        /// <summary>
        /// The explicit accessors forward to a private delegate field, which
        /// AddOrReplacePublishOpenMsg then invokes directly.
        /// </summary>
        public event EventHandler<SelvelorRouterUpdatedEventArgs> RouterUpdated
        {
            add { OnRouterUpdated += value; }
            remove { OnRouterUpdated -= value; }
        }

        EventHandler<SelvelorRouterUpdatedEventArgs> OnRouterUpdated;

        /// <summary>
        /// MAC and Data are fixed when the entry is built. RSSI and TagType read the NodeTag's
        /// device record on every access, so they follow later changes to it.
        /// </summary>
        public class RouterEntry : IDeepCopy<RouterEntry>
        {
            public RouterEntry(NodeTagFramework.NodeTag nodeTag, NodeTagDataOutput nodeTagDataOut)
            {
                this.NodeTag = nodeTag;
                this.MAC = this.NodeTag.DeviceRecord.DeviceAddr.ToHexString();

                this.NodeTagDataOutput = nodeTagDataOut;

                this.Data = nodeTagDataOut.UIDData + " " + nodeTagDataOut.DATData;
            }

            public string MAC { get; private set; }
            public int RSSI { get => this.NodeTag.DeviceRecord.RSSI; }
            public MRAP.TagType TagType { get => this.NodeTag.DeviceRecord.TagType; }
            public string Data { get; private set; }
            public NodeTagFramework.NodeTag NodeTag { get; private set; }

            // for building the NodeTag UI object, not used by the UI and added to data object 
            // so deep copy works when changing Sort within the IOs NtpMap.OutputCollection
            internal NodeTagDataOutput NodeTagDataOutput { get; private set; }

            /// <summary>
            /// The copy is a new entry over the same NodeTag and output objects, so MAC and Data
            /// are recomputed while the underlying tag stays shared.
            /// </summary>
            public RouterEntry DeepCopy()
            {
                return new RouterEntry(this.NodeTag, this.NodeTagDataOutput);
            }
        }

        /// <summary>
        /// Starting from an empty message makes RouterMac null and the numeric getters zero until
        /// the first open message is stored.
        /// </summary>
        SelvelorDongleJson.PublishOpenMessage _pubOpenMsg;
        public ObservableCollection<RouterEntry> Entries { get; private set; }

        readonly RouterDataEntryFactory _dataEntryFactory = null;
        readonly ILogger _logger;

        public SelvelorRouter(ILogger logger = null)
        {
            _logger = logger;
            _dataEntryFactory = new RouterDataEntryFactory();
            _pubOpenMsg = new SelvelorDongleJson.PublishOpenMessage();
            this.Entries = new ObservableCollection<RouterEntry>();
        }

        public string RouterMac { get => _pubOpenMsg.router_mac; }
        public int DeviceCount { get => _pubOpenMsg.router_deviceCount; }
        public double RouterLatitude { get => _pubOpenMsg.router_lat; }
        public double RouterLongitude { get => _pubOpenMsg.router_long; }

        /// <summary>
        /// The stored message is replaced, not merged, and the event fires on every call, even when
        /// nothing changed.
        /// </summary>
        public void AddOrReplacePublishOpenMsg(SelvelorDongleJson.PublishOpenMessage msg)
        {
            _pubOpenMsg = msg;
            OnRouterUpdated?.Invoke(this, new SelvelorRouterUpdatedEventArgs(DateTime.Now, msg));
        }

        public void AddRouterEntry(NodeTagFramework.NodeTag nodeTag)
        {
            // An entry is added only when the factory reports success. Nothing checks for an
            // existing entry, so the same tag added twice appears twice.
            if( _dataEntryFactory.BuildNodeTagDataOutput(nodeTag, out NodeTagDataOutput data) )
                this.Entries.Add(new RouterEntry(nodeTag, data));
        }

        void LogError(string error) => _logger?.LogError(error);
        void LogInfo(string info) => _logger?.LogInfo(info);
    }
}
