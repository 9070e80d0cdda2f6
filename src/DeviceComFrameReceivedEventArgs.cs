/*
 * Carries one batch of parsed frames; the params array is copied into a new list, so passing no
 * frames gives an empty list.
 */
using System;
using System.Collections.Generic;

namespace ZenleMex
{
	public class DeviceComFrameReceivedEventArgs : EventArgs
	{
        public DeviceComFrameReceivedEventArgs(params DeviceComProtocol.DeviceComFrame[] dcf)
        {
            DeviceComFrames = new List<DeviceComProtocol.DeviceComFrame>(dcf);
        }

        public List<DeviceComProtocol.DeviceComFrame> DeviceComFrames { get; private set; }             
	}
}
