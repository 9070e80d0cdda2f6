/*
 * Turns batches of received device frames into typed events. OnNext walks each frame in a batch
 * and dispatches it on its frame type. ACK and NAK frames with a two-byte payload become an
 * AckNackReceived event. BLOB frames are parsed as a ModemFrame and routed by command to the
 * response, publish-open, publish-data or MAC event. Each public event forwards add and remove to
 * a private delegate field, which the frame handlers invoke directly, and all logging goes through
 * a logger that may be null.
 */
using System;
using System.Reactive;
using System.Collections.Generic;
using LoggerLibrary;
using static NodeTagFrameworkLibrary.NodeTagFramework;
using static ZenleMex.DeviceComProtocol;

namespace ZenleMex
{
    public class DeviceComFrameObserver : IObserver<EventPattern<DeviceComFrameReceivedEventArgs>>
	{
        public event EventHandler<SelvelorDongleMacReceivedEventArgs> DongleMacReceived
        {
            add { OnDongleMacReceived += value; }
            remove { OnDongleMacReceived -= value; }
        }

        EventHandler<SelvelorDongleMacReceivedEventArgs> OnDongleMacReceived;

        public event EventHandler<SelvelorDongleResponseReceivedEventArgs> ModemResponseReceived
        {
            add { OnModemResponseReceived += value; }
            remove { OnModemResponseReceived -= value; }
        }

        EventHandler<SelvelorDongleResponseReceivedEventArgs> OnModemResponseReceived;

        public event EventHandler<SelvelorDonglePublishOpenMsgReceivedEventArgs> PublishOpenMessageReceived
        {
            add { OnPublishOpenMessageReceived += value; }
            remove { OnPublishOpenMessageReceived -= value; }
        }

        EventHandler<SelvelorDonglePublishOpenMsgReceivedEventArgs> OnPublishOpenMessageReceived;

        public event EventHandler<SelvelorDonglePublishDataMsgReceivedEventArgs> PublishDataMessageReceived
        {
            add { OnPublishDataMessageReceived += value; }
            remove { OnPublishDataMessageReceived -= value; }
        }

        EventHandler<SelvelorDonglePublishDataMsgReceivedEventArgs> OnPublishDataMessageReceived;

        public event EventHandler<SelvelorDongleAckNackReceivedEventArgs> AckNackReceived
        {
            add { OnAckNackReceived += value; }
            remove { OnAckNackReceived -= value; }
        }

        EventHandler<SelvelorDongleAckNackReceivedEventArgs> OnAckNackReceived;

        ILogger _logger = null;

        public DeviceComFrameObserver(ILogger logger)
		{			
			_logger = logger;						
		}                     

		/// <summary>
		/// Only logs; completion does not detach any event handlers.
		/// </summary>
		public void OnCompleted()
		{            
			LogInfo("OnCompleted: Hit!");
		}

		public void OnError(Exception error)
		{
			LogError(string.Format("OnError: {0}",error));
		}

		/// <summary>
		/// Frames are handled in list order, and each frame's event handlers run to completion
		/// before the next frame is dispatched.
		/// </summary>
		public void OnNext(EventPattern<DeviceComFrameReceivedEventArgs> value)
		{
            foreach (var d in value.EventArgs.DeviceComFrames)
            {
                deviceComFrameHandler(d);
            }
		}

        void deviceComFrameHandler(DeviceComFrame dcf)
        {            
            // Other frame types, such as heartbeat or tag-scan responses, are ignored without
            // logging.
            switch (dcf.FrameType)
            {
                case DeviceComFrameType.DEVICECOM_BLOB:
                    blobFrameTypeHandler(dcf.Payload);
                    break;

                case DeviceComFrameType.DEVICECOM_ACK:
                    ackFrameTypeHandler(dcf.Payload);
                    break;

                case DeviceComFrameType.DEVICECOM_NAK:
                    nackFrameTypeHandler(dcf.Payload);
                    break;

                default:
                    break;
            }
        }

        void ackFrameTypeHandler(byte[] payload)
        {
            // ACK payloads must be exactly two bytes, reason code then value; any other length is
            // dropped with no event and no log entry. For example [0x81, 0x05] gives reason
            // DEVICECOM_REASON_CODE_NOT_SUPPORTED with value 5.
            if (payload.Length == 2)
            {                
                ModemResponse modemResponse = new ModemResponse((ReasonCode)payload[0], payload[1]);
                LogInfo(string.Format("ackFrameTypeHandler: ACK frame RXd, ModemResponse:  Reason:'{0}', Value (dec): {1}", modemResponse.reasonCode.ToString(), modemResponse.value));
                OnAckNackReceived(this,new SelvelorDongleAckNackReceivedEventArgs(true, modemResponse));                
            }
        }

        void nackFrameTypeHandler(byte[] payload)
        {
            // Same two-byte layout as ACK; the raised event differs only in having IsAck false.
            if (payload.Length == 2)
            {
                ModemResponse modemResponse = new ModemResponse((ReasonCode)payload[0], payload[1]);
                LogInfo(string.Format("nackFrameTypeHandler: NACK frame RXd, ModemResponse:  Reason:'{0}', Value (dec): {1}", modemResponse.reasonCode.ToString(), modemResponse.value));
                OnAckNackReceived(this,new SelvelorDongleAckNackReceivedEventArgs(false, modemResponse));
            }
        }

        void blobFrameTypeHandler(byte[] payload)
        {            
            // The payload's first two bytes are the modem size and the third is the command; every
            // byte after those becomes mf.Payload.
            ModemFrame mf = new ModemFrame(payload);
            // Stays PROCESSED unless the command is unhandled or the dev_data decode fails; a JSON
            // parse failure raises no event but leaves it PROCESSED.
            string status = "PROCESSED";

            switch (mf.Command)
            {
                // For these three commands the modem payload is not read; subscribers learn only
                // which command came back.
                case ModemCmd.MODEM_CMD_ENABLE_MODEM:
                case ModemCmd.MODEM_CMD_POST_BEGIN:                    
                case ModemCmd.MODEM_CMD_PUBLISH_COMPLETE:                    
                    OnModemResponseReceived(this, new SelvelorDongleResponseReceivedEventArgs(mf.Command));
                    break;

                case ModemCmd.MODEM_CMD_PUBLISH_OPEN:
                    SelvelorDongleJson.PublishOpenMessage poMsg;
                    if (SelvelorDongleJson.ParseByteArray<SelvelorDongleJson.PublishOpenMessage>(mf.Payload, out poMsg))
                    {                        
                        OnPublishOpenMessageReceived (this, new SelvelorDonglePublishOpenMsgReceivedEventArgs(poMsg));                        
                    }
                    break;

                case ModemCmd.MODEM_CMD_PUBLISH_DATA:                    
                    SelvelorDongleJson.PublishDataMessage pdMsg;
                    if (SelvelorDongleJson.ParseByteArray<SelvelorDongleJson.PublishDataMessage>(mf.Payload, out pdMsg))
                    {                        
                        NodeTag nodeTag;
                        // A NodeTag that fails to decode marks the frame DISCARDED, and no event
                        // is raised.
                        if(decodeDevData(pdMsg, out nodeTag))
                        {                            
                            OnPublishDataMessageReceived(this, new SelvelorDonglePublishDataMsgReceivedEventArgs(nodeTag));
                            
                        }
                        else status = "DISCARDED";                        
                    }                  
                    break;

				// The MAC bytes are passed on exactly as found after the three-byte modem header.
				case ModemCmd.MODEM_RSP_GET_BLE_MAC:					
					OnDongleMacReceived(this, new SelvelorDongleMacReceivedEventArgs(mf.Payload));
					break;

                // Any other command, including the request codes, is only logged as DISCARDED.
                default:
                    status = "DISCARDED";
                    break;
            }

            LogInfo(string.Format("blobFrameTypeHandler: ModemFrame Command '{0}' RXd and {1}", mf.Command, status));
        }

        /// <summary>
        /// Decodes the base64 dev_data field into a NodeTag; the result is whatever Base64ToNodeTag
        /// reports.
        /// </summary>
        bool decodeDevData(SelvelorDongleJson.PublishDataMessage msg, out NodeTag nodeTag)
        {            
            return NodeTagFrameworkLibrary.NodeTagFramework.Base64ToNodeTag(msg.dev_data, out nodeTag);
        }

        /// <summary>
        /// Both log helpers do nothing when no logger was supplied.
        /// </summary>
        void LogError(string error)
        {
            _logger?.LogError(error);
        }

        void LogInfo(string info)
        {
            _logger?.LogInfo(info);
        }
    }    
}
