/*
 * Turns network configuration commands, given as dynamic JSON objects, into binary frames for a
 * central. Process picks the handler from the cmd string. Each handler decodes the hex password
 * from the JSON and asks CoreUtils.CmdCabecalhoLorrevio for a frame under command 0x84, with a
 * subcommand of 0 (get), 1 (set) or 2 (reset to default) and the payload length. It then copies
 * the payload into the frame from offset 7 and sends it through Central.Send. Set alone builds a
 * variable payload through ConfigUtils and reports failures as an error result through the command
 * callback, while Get and ResetDefault rethrow them as InvalidCommandException.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class NetworkConfig
    {
        /// <summary>
        /// In the set payload the password starts at byte 0 and the 4-byte field mask at byte 3, so
        /// 3 + 4 puts the first optional field at INIT_POS_CONFIG, byte 7.
        /// </summary>
        private const int POS_USER_PASS = 0;
        private const int POS_MASK = 3;

        private const int INIT_POS_CONFIG = 7;
        private const int SIZE_USER_PASS = 3;
        private const int SIZE_CONFIG_MASK = 4;
        /// <summary>
        /// Byte widths of the optional set fields: each address takes four octets and each flag
        /// field takes one byte.
        /// </summary>
        private const int SIZE_DHCP = 1;
        private const int SIZE_IP = 4;
        private const int SIZE_MASK = 4;
        private const int SIZE_GATEWAY = 4;
        private const int SIZE_DNS = 4;
        private const int SIZE_TCP_KA = 1;
        private const int SIZE_ETH_DISABLE = 1;

        /// <summary>
        /// Holds one bit per optional field, passed to ConfigUtils together with the field name; a
        /// set with dhcp, ip and ethDisable uses bits 1 + 2 + 64 = 67.
        /// </summary>
        private enum MASK
        {
            DHCP = 1,
            IP = 2,
            MASK = 4,
            GATEWAY = 8,
            DNS = 16,
            TCP_KA = 32,
            ETH_DISABLE = 64,
        }

        /// <summary>
        /// Reports a failed set to the registered command callback as a JSON object with cmd
        /// "config_network_set" and result "error"; when no callback is registered, nothing is
        /// reported.
        /// </summary>
        public static void ErrorNetwork()
        {
            dynamic result = new JObject();
            result.cmd = "config_network_set";
            result.result = "error";


            WebReceiver.CommandCallback callback = JsonProcess.CommandCallback;
            if (callback != null)
            {
                callback(result);
            }
        }


        public static void Get(Central central, dynamic json)
        {
            try
            {
                // A password that cannot be converted here leaves the method as
                // InvalidCommandException, with "NetworkConfig.Get(): " prefixed to the original
                // message.
                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);


                byte[] buff = CoreUtils.CmdCabecalhoLorrevio(0x84, 0, password.Length, central);
                Array.Copy(password, 0, buff, 7, password.Length);
                central.Send(buff);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("NetworkConfig.Get(): " + e.Message);
            }
        }

        public static void Set(Central central, dynamic json)
        {

            try
            {
                ConfigUtils cu = new ConfigUtils(json, POS_MASK);
                // pos is the write cursor and also the final payload length. With only dhcp and
                // tcpKeepalive set it ends at 7 + 1 + 1 = 9.
                int pos = INIT_POS_CONFIG;
                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
                cu.SetArray(password, 0, POS_USER_PASS, password.Length);
                if (json.ContainsKey("dhcp"))
                {
                    // Replaces the JSON boolean with 1 or 0 before SetByte reads the "dhcp" field,
                    // so the stored flag is a plain byte value.
                    json.dhcp = (json.dhcp == true) ? 1 : 0;
                    cu.SetByte("dhcp", (int)MASK.DHCP, ref pos);
                }
                // Address fields and keepalive are written only in this branch, while ethDisable
                // is written in every case. Since pos advances in write order, moving a block
                // shifts the offsets of every later field.
                if (json.dhcp == false)
                {
                    if (cu.HasField("ip", (int)MASK.IP))
                    {
                        int[] octets = Array.ConvertAll(((string)json.ip).Split('.'), int.Parse);
                        for (int c0 = 3; c0 >= 0; c0--)
                        {
                            cu.SetByte(pos, (byte)octets[c0]);
                            pos++;
                        }
                    }
                    if (cu.HasField("mask", (int)MASK.MASK))
                    {
                        int[] octets = Array.ConvertAll(((string)json.mask).Split('.'), int.Parse);
                        for (int c0 = 3; c0 >= 0; c0--)
                        {
                            cu.SetByte(pos, (byte)octets[c0]);
                            pos++;
                        }
                    }
                    if (cu.HasField("gateway", (int)MASK.GATEWAY))
                    {
                        int[] octets = Array.ConvertAll(((string)json.gateway).Split('.'), int.Parse);
                        for (int c0 = 3; c0 >= 0; c0--)
                        {
                            cu.SetByte(pos, (byte)octets[c0]);
                            pos++;
                        }
                    }
                    if (cu.HasField("dns", (int)MASK.DNS))
                    {
                        int[] octets = Array.ConvertAll(((string)json.dns).Split('.'), int.Parse);
                        for (int c0 = 3; c0 >= 0; c0--)
                        {
                            cu.SetByte(pos, (byte)octets[c0]);
                            pos++;
                        }
                    }
                    if (cu.HasField("tcpKeepalive", (int)MASK.TCP_KA))
                    {
                        // Keepalive is clamped to 1..60 before it is stored, so 0 becomes 1 and 90
                        // becomes 60, and the value always fits in one byte.
                        if ((int)json.tcpKeepalive < 1)
                            json.tcpKeepalive = 1;
                        if((int)json.tcpKeepalive > 60)
                            json.tcpKeepalive = 60;

                        cu.SetByte(pos, (byte)json.tcpKeepalive);
                        pos++;
                    }
                }


                if (cu.HasField("ethDisable", (int)MASK.ETH_DISABLE))
                {
                    cu.SetByte(pos, (byte)((json.ethDisable == true) ? 1 : 0));
                    pos++;
                }

                // pos now equals the payload length, so only the bytes actually written are copied
                // into the frame.
                byte[] buff = CoreUtils.CmdCabecalhoLorrevio(0x84, 1, pos, central);
                Array.Copy(cu.GetArray(), 0, buff, 7, pos);
                central.Send(buff);


            }
            catch (Exception e)
            {
                // Any failure, such as an unparsable octet or keepalive value, is reported through
                // ErrorNetwork and not thrown, so the caller of Set sees no exception.
                ErrorNetwork();
            }
        }
        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);

                // Uses the same frame shape as Get; only the subcommand 2 differs, and the payload
                // is just the password.
                byte[] buff = CoreUtils.CmdCabecalhoLorrevio(0x84, 2, password.Length, central);
                Array.Copy(password, 0, buff, 7, password.Length);
                central.Send(buff);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("NetworkConfig.ResetDefault(): " + e.Message);
            }
        }


        public static void ResetAll(Central central, dynamic json)
        {
            // The network has a single configuration, so resetting all of it is its reset to
            // default (0x84/2).
            ResetDefault(central, json);
        }

        /// <summary>
        /// Only these three cmd values are handled here, and ResetAll is not reached from this
        /// switch; any other cmd, including a missing one, ends in InvalidCommandException.
        /// </summary>
        public static void Process(Central central, dynamic json)
        {
            switch ((string)json.cmd)
            {
                case "config_network_get":
                    Get(central, json);
                    return;
                case "config_network_set":
                    Set(central, json);
                    return;
                case "config_network_reset":
                    ResetDefault(central, json);
                    return;
            }

            throw new InvalidCommandException();
        }

    }
}
