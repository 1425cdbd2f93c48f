/*
 * Reads a central's monitoring configuration one field at a time and turns the collected values
 * into JSON replies for the web side. Process receives each reply from the central. ProcessGet
 * decodes the field named by the reply's sub-command into the static Param properties, then sends
 * the next read request through sendCmdMonitoring, so each answer triggers the next question. The
 * route of this chain depends on ProductID and firmware level. Process returns the JSON from Get
 * only on the reply that ends the route for that model, and only after ProcessGet has stored that
 * reply. Set replies raise a flag and cancel the pending request, and sub-command 18 yields a
 * fixed reset acknowledgement.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Linq;
using System.Text;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.CentralToServer.Config
{
    class MonitoringConfig
    {
        /// <summary>
        /// Sends a read request for one field as command 133 with the given sub-command. The
        /// central's Password string goes through HexToByteArray, and the resulting byte count is
        /// passed as the payload length to the header builder. The bytes are copied into the frame
        /// from offset 7, after the header. Any failure is rethrown as InvalidCommandException
        /// carrying only the original message, without the original exception attached.
        /// </summary>
        public static void sendCmdMonitoring(Central central, int subCmd)
        {
            try
            {
                byte[] passBytes = Lorrevio.CommonLib.Utils.HexToByteArray(central.Password);
                byte[] data = CoreUtils.CmdCabecalhoLorrevio(133, subCmd, passBytes.Length, central);
                Array.Copy(passBytes, 0, data, 7, passBytes.Length);

                central.Send(data);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("MonitoringConfig.Get() SubCmd: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a byte without going past the end. An index beyond the reply gives 0, so a short
        /// reply reads as a cleared flag or, for the operation mode, as "duplo".
        /// </summary>
        private static byte ByteAt(byte[] data, int index)
        {
            return index < data.Length ? data[index] : (byte)0;
        }

        /// <summary>
        /// Handles one reply of the read chain. Byte 1 holds the sub-command being answered, byte 2
        /// the payload length, and the payload starts at offset 7. Each branch stores its field
        /// and, unless the route ends there, asks for the next one. A sub-command not listed here
        /// changes nothing and sends nothing.
        /// </summary>
        public static void ProcessGet(Central central, Byte[] data)
        {
            // Three bytes are needed because several branches read the length byte at index 2.
            // Shorter replies are dropped without sending the next request, which stops the chain.
            if (data == null || data.Length < 3)
                return;

            if (data[1] == 0)
            {               
                MonitoringConfig.Param.monitM1Hab = ((ByteAt(data, 7) & 0x01) != 0);

                sendCmdMonitoring(central, 2);
            }
            else if (data[1] == 2)
            {
                // A text field is taken as ASCII from offset 7 for len bytes. A zero length, or a
                // reply shorter than 7 + len, leaves the field empty instead of reading past the
                // end; for example, len 12 needs at least 19 bytes.
                int len = data[2];
                if (len > 0 && data.Length >= 7 + len)
                {
                    MonitoringConfig.Param.monitM1Url = Encoding.ASCII.GetString(data, 7, len);
                }
                else
                {
                    MonitoringConfig.Param.monitM1Url = "";
                }                                

                sendCmdMonitoring(central, 4);
            }
            else if (data[1] == 4)
            {
                int len = data[2];
                // The port arrives as two little-endian bytes, so 0x90 at offset 7 and 0x1F at
                // offset 8 give 0x1F90, stored as "8080". Any length other than 2 gives an empty
                // port.
                if (len == 2 && data.Length >= 9)
                {
                    Int32 x = data[7] | (data[8] << 8);
                    MonitoringConfig.Param.monitM1Porta = x.ToString();
                }                
                else
                {
                    MonitoringConfig.Param.monitM1Porta = "";
                }
                // The password is never read back from the central; it is always reported as an
                // empty string.
                MonitoringConfig.Param.monitM1Senha = "";

                sendCmdMonitoring(central, 7);
            }
            else if (data[1] == 7)
            {
                MonitoringConfig.Param.monitM2Hab = ((ByteAt(data, 7) & 0x01) != 0);

                sendCmdMonitoring(central, 9);
            }
            else if (data[1] == 9)
            {
                int len = data[2];
                if (len > 0 && data.Length >= 7 + len)
                {
                    MonitoringConfig.Param.monitM2Url = Encoding.ASCII.GetString(data, 7, len);
                }
                else
                {
                    MonitoringConfig.Param.monitM2Url = "";
                }

                sendCmdMonitoring(central, 11);
            }
            else if (data[1] == 11)
            {
                int len = data[2];
                if (len == 2 && data.Length >= 9)
                {
                    Int32 x = data[7] | (data[8] << 8);
                    MonitoringConfig.Param.monitM2Porta = x.ToString();
                }
                else
                {
                    MonitoringConfig.Param.monitM2Porta = "";
                }
                MonitoringConfig.Param.monitM2Senha = "";


                // Only these model and firmware combinations are asked for the no-password flags
                // with 33, whose branch then continues to 14 itself. Other combinations skip 33,
                // so both flags are set false here instead of keeping values from an earlier
                // chain.
                if ((central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 1034) ||
                    (central.ProductID == 2 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1034) ||
                    (central.ProductID == 4 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 65794) ||
                    (central.ProductID == 7 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 65536))
                {
                    // possui sem senha
                    sendCmdMonitoring(central, 33);
                }
                else
                {
                    MonitoringConfig.Param.monitM1SemSenha = false;
                    MonitoringConfig.Param.monitM2SemSenha = false;

                    sendCmdMonitoring(central, 14);
                }
            }
            else if (data[1] == 14)
            {
                // Only the ASCII letter B at offset 7 means backup. Any other byte, including the
                // 0 from a missing payload, gives "duplo".
                MonitoringConfig.Param.monitModOp = (ByteAt(data, 7) == 'B') ? "backup" : "duplo";

                sendCmdMonitoring(central, 16);
            }
            else if (data[1] == 16)
            {
                MonitoringConfig.Param.monitHabRadio = ((ByteAt(data, 7) & 0x01) != 0);

                // Product 2 gets no request for 19 and the cellular fields; they are cleared
                // instead. Above firmware 1024 it continues with 27; otherwise its chain ends at
                // this reply, which Process answers with Get.
                if (central.ProductID != 2)
                    sendCmdMonitoring(central, 19);
                else
                {
                    MonitoringConfig.Param.monitHabGprs = false;
                    MonitoringConfig.Param.monitGPRS_APN = "";
                    MonitoringConfig.Param.monitGPRS_Login = "";
                    MonitoringConfig.Param.monitGPRS_Pwd = "";
                    MonitoringConfig.Param.monitM1DRALELINMode = false;
                    MonitoringConfig.Param.monitM2DRALELINMode = false;
                    MonitoringConfig.Param.monitGPRS_PIN = "";
                }

                if (central.ProductID == 2 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 1024)
                    sendCmdMonitoring(central, 27);
            }
            else if (data[1] == 19)
            {
                MonitoringConfig.Param.monitHabGprs = ((ByteAt(data, 7) & 0x01) != 0);

                sendCmdMonitoring(central, 21);
            }
            else if (data[1] == 21)
            {
                int len = data[2];
                if (len > 0 && data.Length >= 7 + len)
                {
                    MonitoringConfig.Param.monitGPRS_APN = System.Text.Encoding.ASCII.GetString(data, 7, len);
                }
                else
                {
                    MonitoringConfig.Param.monitGPRS_APN = "";
                }

                sendCmdMonitoring(central, 23);
            }
            else if (data[1] == 23)
            {
                int len = data[2];
                if (len > 0 && data.Length >= 7 + len)
                {
                    MonitoringConfig.Param.monitGPRS_Login = System.Text.Encoding.ASCII.GetString(data, 7, len);
                }
                else
                {
                    MonitoringConfig.Param.monitGPRS_Login = "";
                }

                sendCmdMonitoring(central, 25);
            }
            else if (data[1] == 25)
            {
                int len = data[2];
                if (len > 0 && data.Length >= 7 + len)
                {
                    MonitoringConfig.Param.monitGPRS_Pwd = System.Text.Encoding.ASCII.GetString(data, 7, len);
                }
                else
                {
                    MonitoringConfig.Param.monitGPRS_Pwd = "";
                }

                // Request 31 for the PIN goes to model 0 above 1025 and to models 5 and 7. All
                // others skip it with an empty PIN.
                if((central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 1025) ||
                    central.ProductID == 5 || central.ProductID == 7)
                    sendCmdMonitoring(central, 31);
                else
                {
                    MonitoringConfig.Param.monitGPRS_PIN = "";
                    // Any model other than 0, and model 0 from 1024 on, continues to 27. Model 0
                    // below 1024 ends its chain at this reply, keeping the cellular fields just
                    // read; the modes of 27 and 29 are reported cleared.
                    if ((central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1024) ||
                        central.ProductID != 0)
                        sendCmdMonitoring(central, 27);
                    else
                    {
                        MonitoringConfig.Param.monitM1DRALELINMode = false;
                        MonitoringConfig.Param.monitM2DRALELINMode = false;
                    }
                }
            }
            else if (data[1] == 31)
            {
                int len = data[2];
                if (len == 2 && data.Length >= 9)
                {
                    // The two bytes form a signed 16-bit value, so a high byte of 0x80 or more
                    // gives a negative number and an empty PIN. In range, the value is zero-padded
                    // to four digits: 0x39 and 0x00 give 57, stored as "0057".
                    Int16 x = (Int16)(data[7] | (data[8] << 8));
                    if (x >= 0 && x <= 9999)
                        MonitoringConfig.Param.monitGPRS_PIN = x.ToString("D4");
                    else
                        MonitoringConfig.Param.monitGPRS_PIN = "";
                }              
                else
                {
                    MonitoringConfig.Param.monitGPRS_PIN = "";
                }

                // This is the same continuation as after reply 25: either the 27/29 reads follow,
                // or the chain ends with the modes of 27 and 29 cleared.
                if ((central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1024) ||
                    central.ProductID != 0)
                    sendCmdMonitoring(central, 27);
                else
                {
                    MonitoringConfig.Param.monitM1DRALELINMode = false;
                    MonitoringConfig.Param.monitM2DRALELINMode = false;
                }
            }
            else if (data[1] == 27)
            {
                MonitoringConfig.Param.monitM1DRALELINMode = ((ByteAt(data, 7) & 0x01) != 0);

                sendCmdMonitoring(central, 29);
            }
            else if (data[1] == 29)
            {
                // This is the last read of the longest route, so nothing further is sent. Process
                // returns Get for this reply on the models it lists.
                MonitoringConfig.Param.monitM2DRALELINMode = ((ByteAt(data, 7) & 0x01) != 0);
            }
            else if (data[1] == 33)
            {
                // Bit 0 is the first monitoring flag and bit 1 the second: 0x03 sets both, and
                // 0x02 sets only monitM2SemSenha.
                MonitoringConfig.Param.monitM1SemSenha = ((ByteAt(data, 7) & 0x01) > 0);
                MonitoringConfig.Param.monitM2SemSenha = ((ByteAt(data, 7) & 0x02) > 0);
                sendCmdMonitoring(central, 14);
            }
        }

        /// <summary>
        /// Static properties, so one set of values exists for the whole process and is shared by
        /// every Central. Each chain writes over what the previous one left, and Get reports
        /// whatever is present when it runs. Until a chain has written them, the string properties
        /// are null.
        /// </summary>
        public class Param
        {
            public static bool monitM1Hab
            {
                get;
                set;
            }

            public static bool monitM1DRALELINMode
            {
                get;
                set;
            }

            public static string monitM1Url
            {
                get;
                set;
            }

            public static string monitM1Porta
            {
                get;
                set;
            }

            public static string monitM1Senha
            {
                get;
                set;
            }

            public static bool monitM2Hab
            {
                get;
                set;
            }

            public static bool monitM2DRALELINMode
            {
                get;
                set;
            }

            public static string monitM2Url
            {
                get;
                set;
            }

            public static string monitM2Porta
            {
                get;
                set;
            }

            public static string monitM2Senha
            {
                get;
                set;
            }

            public static string monitModOp
            {
                get;
                set;
            }

            public static bool monitHabRadio
            {
                get;
                set;
            }

            public static bool monitHabGprs
            {
                get;
                set;
            }

            public static string monitGPRS_APN
            {
                get;
                set;
            }

            public static string monitGPRS_Login
            {
                get;
                set;
            }

            public static string monitGPRS_Pwd
            {
                get;
                set;
            }

            public static string monitGPRS_PIN
            {
                get;
                set;
            }

            public static bool monitM1SemSenha
            {
                get;
                set;
            }

            public static bool monitM2SemSenha
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Builds the web-client reply from the stored values and never reads data. The DRALELIN
        /// fields are added only for the models and firmware levels in the condition below. Calling
        /// this also ends the pending single request.
        /// </summary>
        public static JObject Get(Central central, byte[] data)
        {
            // Assigning members on the dynamic JObject adds properties of those names, so the JSON
            // keys match the Param names and the bool values appear as JSON booleans.
            dynamic returnJson = new JObject();
            returnJson.cmd = "config_monitoring_get";
            returnJson.monitM1Hab = Param.monitM1Hab;
            returnJson.monitM1Url = Param.monitM1Url;
            returnJson.monitM1Porta = Param.monitM1Porta;
            returnJson.monitM1Senha = Param.monitM1Senha;
            returnJson.monitM2Hab = Param.monitM2Hab;
            returnJson.monitM2Url = Param.monitM2Url;
            returnJson.monitM2Porta = Param.monitM2Porta;
            returnJson.monitM2Senha = Param.monitM2Senha;
            returnJson.monitModOp = Param.monitModOp;
            returnJson.monitHabRadio = Param.monitHabRadio;
            returnJson.monitHabGprs = Param.monitHabGprs;
            returnJson.monitGPRS_APN = Param.monitGPRS_APN;
            returnJson.monitGPRS_Login = Param.monitGPRS_Login;
            returnJson.monitGPRS_Pwd = Param.monitGPRS_Pwd;
            returnJson.monitGPRS_PIN = Param.monitGPRS_PIN;
            returnJson.monitM1SemSenha = Param.monitM1SemSenha;
            returnJson.monitM2SemSenha = Param.monitM2SemSenha;

            if((central.ProductID == 0 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1024) ||
                (central.ProductID == 4) || 
                (central.ProductID == 5) ||
                (central.ProductID == 7) ||
                (central.ProductID == 2 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1024))
            {
                returnJson.monitM1DRALELINMode = Param.monitM1DRALELINMode;
                returnJson.monitM2DRALELINMode = Param.monitM2DRALELINMode;
            }
            
            ServerToCentral.Config.MonitoringConfig.CancelSingleRequestToken();

            return returnJson;
        }

        /// <summary>
        /// Fixed acknowledgement for sub-command 18; it reports ok without looking at the reply.
        /// </summary>
        public static JObject Reset()
        {
            dynamic returnJson = new JObject();
            returnJson.cmd = "config_monitoring_reset";
            returnJson.result = "ok";

            return returnJson;
        }

        /// <summary>
        /// Fixed acknowledgement shaped like Reset. It takes no input, checks nothing and changes
        /// no central state.
        /// </summary>
        public static JObject Set()
        {
            dynamic returnJson = new JObject();
            returnJson.cmd = "config_monitoring_set";
            returnJson.result = "ok";

            return returnJson;
        }

        /// <summary>
        /// Routes a reply from the central and returns the JSON to pass on, or null when there is
        /// nothing to send yet.
        /// </summary>
        public static JObject Process(Central central, Byte[] data)
        {
            // Two bytes are enough here because only byte 1 is read. A two-byte get reply is then
            // ignored by ProcessGet, yet if its sub-command ends a route, Get still answers with
            // the values stored earlier.
            if (data == null || data.Length < 2)
                return null;

            // Storing the field comes first, so on the final reply of a route, Get below already
            // sees that reply's value.
            if (Const.monitoring_comandosGetArray.Contains(data[1]))
                ProcessGet(central, data);

            // Each clause names the reply that ends the route for that model and firmware. That is
            // 25 for model 0 below 1024 and 16 for model 2 up to 1024. It is 29 for model 0 and
            // model 2 on their newer firmware and for models 4, 5 and 7. Model 2 at exactly 1024
            // ends at 16 because ProcessGet sends 27 only above 1024.
            if ((central.ProductID == 0 && data[1] == 25 && Utils.ConvertFwVersionToInt(central.VersaoFW) < 1024) ||
                (central.ProductID == 0 && data[1] == 29 && Utils.ConvertFwVersionToInt(central.VersaoFW) >= 1024) ||
                (central.ProductID == 4 && data[1] == 29) ||
                (central.ProductID == 5 && data[1] == 29) ||
                (central.ProductID == 7 && data[1] == 29) ||
                (central.ProductID == 2 && data[1] == 16 && Utils.ConvertFwVersionToInt(central.VersaoFW) <= 1024) ||
                (central.ProductID == 2 && data[1] == 29 && Utils.ConvertFwVersionToInt(central.VersaoFW) > 1024))
            {
                return Get(central, data);
            }

            // A set reply records that the central answered and cancels the pending request. It
            // returns no JSON unless its sub-command is 18.
            if (Const.monitoring_comandosSetArray.Contains(data[1]))
            {
                central.MonitRespSet = true;
                WebReceiverCore.Core.ServerToCentral.Config.MonitoringConfig.CancelSingleRequestToken();
            }

            if (data[1] == 18) return Reset();

            return null;
        }
    }
}
