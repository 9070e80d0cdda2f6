/*
 * Turns UTF-8 JSON bytes into typed messages: a publish-open message describing a router, its
 * location and device count, and a publish-data message carrying one device's data for a router.
 */
using Json.Net;
using System;
using System.Text;

namespace ZenleMex
{
    public class SelvelorDongleJson
    {
        public class PublishOpenMessage
        {
            public string router_mac;
            public int dev_type;
            public string router_tl;
            public string router_tlid;
            public double router_lat;
            public double router_long;
            public int router_deviceCount;
        }

        public class PublishDataMessage
        {
            public string router_mac;
            public string dev_mac;
            public string dev_data;
        }

        /// <summary>
        /// Only the deserialization step sits inside the try; a failure there returns false with
        /// deserializedObj set to default(T), which is null for the two message classes.
        /// </summary>
        public static bool ParseByteArray<T>(byte[] ba, out T deserializedObj)
        {
            bool ret = true;

            string jsonObjectString = Encoding.UTF8.GetString(ba);

            try
            {
                deserializedObj = JsonNet.Deserialize<T>(jsonObjectString);
            }
            catch (Exception)
            {
                deserializedObj = default(T);
                ret = false;
            }

            return ret;
        }
    }
}
