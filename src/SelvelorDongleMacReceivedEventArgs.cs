/*
 * Holds the MAC response payload bytes as received.
 */
using System;
using NodeTagFrameworkLibrary;

namespace ZenleMex
{
	public class SelvelorDongleMacReceivedEventArgs : EventArgs
	{
		public SelvelorDongleMacReceivedEventArgs(byte[] mac)
		{
			MAC = mac;
		}

		public byte[] MAC { get; }
	}       
}
