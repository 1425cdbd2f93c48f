/*
 * Turns a binary network-configuration frame into a JSON object tagged with a "cmd" name. Process
 * picks the handler from the byte at index 1: 0 decodes the frame through Get, 1 and 2 return
 * fixed acknowledgements, and any other value gives null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class NetworkConfig
    {
        public static JObject Get(byte[] data)
        {
            dynamic return_data = new JObject();

            return_data.cmd = "config_network_get";
            // Only a byte value of exactly 1 counts as DHCP on; any other value gives false.
            return_data.dhcp = (data[7] == 1);

            byte[] ip_addr = new byte[4];
            Buffer.BlockCopy(data, 8, ip_addr, 0, 4);

            return_data.ip = $"{ip_addr[3]}.{ip_addr[2]}.{ip_addr[1]}.{ip_addr[0]}";
            // The same four-byte buffer is reused for the mask, gateway and DNS at offsets 12, 16
            // and 20, so the frame must be at least 24 bytes long.
            Buffer.BlockCopy(data, 12, ip_addr, 0, 4);

            return_data.mask = $"{ip_addr[3]}.{ip_addr[2]}.{ip_addr[1]}.{ip_addr[0]}";
            Buffer.BlockCopy(data, 16, ip_addr, 0, 4);

            return_data.gateway = $"{ip_addr[3]}.{ip_addr[2]}.{ip_addr[1]}.{ip_addr[0]}";
            Buffer.BlockCopy(data, 20, ip_addr, 0, 4);

            return_data.dns = $"{ip_addr[3]}.{ip_addr[2]}.{ip_addr[1]}.{ip_addr[0]}";

            // Bytes 24 and 25 are optional, so shorter frames get a keepalive of 0 and ethDisable
            // of false.
            if(data.Length > 24)
            {
                return_data.tcpKeepalive = data[24];
            }
            else
            {
                return_data.tcpKeepalive = 0;
            }

            if (data.Length > 25)
            {
                return_data.ethDisable = (data[25] == 1);
            }
            else
            {
                return_data.ethDisable = false;
            }
            
            return return_data;
        }

        public static JObject Reset()
        {
            dynamic return_data = new JObject();

            return_data.cmd = "config_network_reset";
            return_data.result = "ok";

            return return_data;
        }

        /// <summary>
        /// Reads no frame data and always reports "ok".
        /// </summary>
        public static JObject Set()
        {
            dynamic return_data = new JObject();

            return_data.cmd = "config_network_set";
            return_data.result = "ok";

            return return_data;
        }

        public static JObject Process(byte[] data)
        {
            switch(data[1])
            {
                case 0:
                    return Get(data);
                case 1:
                    return Set();
                case 2:
                    return Reset();
                default:
                    // Unknown sub-commands return null, so callers must check the result before
                    // using it.
                    return null;
            }
        }
    }
}
