using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal partial class MonitoringConfig
    {
        public static JObject Set(Central central, dynamic json)
        {
            dynamic ret = new JObject();

            try
            {
                int[] keys = Const.monitoring_comandosSetArray;
                int comandosDescritos = keys.Length;
                int tentativas = 3;
                ConfigUtils configUtils = new ConfigUtils(json, 0);
                
                for (int j = 0; j < comandosDescritos; j++)
                {   
                    // A key is skipped only when it is above 16, is not 17, and the unit's
                    // product ID and converted firmware version match one of the listed cases.
                    // Keys up to 16 are never skipped here.
                    if  (
                        (keys[j] > 16) &&
                        (
                            ((central.ProductID == (uint) Const.DevType.ET100) && ((keys[j] == 28) || (keys[j] == 30)) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 1024) && (keys[j] != 34)) ||
                            ((central.ProductID == (uint) Const.DevType.ET100) && (keys[j] == 34) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) < 1034)) ||
                            ((central.ProductID == (uint) Const.DevType.EAA01) && (keys[j] == 34) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 65794)) ||
                            ((central.ProductID == (uint) Const.DevType.EGTP) && (keys[j] == 34)) ||
                            ((central.ProductID == (uint) Const.DevType.ESW16) && (keys[j] == 34) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 65536)) ||
                            ((central.ProductID == (uint) Const.DevType.EAA02) && (keys[j] == 34) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) <= 1034)) ||
                            ((central.ProductID == (uint) Const.DevType.EAA02) && (keys[j] > 26) && (Lorrevio.CommonLib.Utils.ConvertFwVersionToInt(central.VersaoFW) < 1024))
                        ) && (keys[j] != 17)
                    )
                    {
                        continue;
                    }
                    byte[] mesg = Set_Monitoring(keys[j], json, configUtils, central);

                    // A null payload means this key is not sent and nothing is waited for.
                    if (mesg != null)
                    {
                        // Cleared before each send so that a true left over from the previously
                        // accepted key does not count for this one.
                        central.MonitRespSet = false;
                        byte[] buffer = CoreUtils.CmdCabecalhoLorrevio(133, keys[j], mesg.Length, central);
                        // The payload goes right after the 7-byte header.
                        Array.Copy(mesg, 0, buffer, 7, mesg.Length);
                        central.Send(buffer);

                        // If no reply arrives at all, the method fails at once without retrying.
                        if (WaitForSingleResponse())
                        {
                            // The counter starts at 3 and is reset after every accepted key, so
                            // each key gets one send plus up to three resends before the error
                            // reply. Decrementing j resends the same key.
                            if(central.MonitRespSet) { tentativas = 3; continue;}
                            else if (tentativas >= 1){ tentativas--; j--; continue;}
                            else
                            {
                                ret.cmd = "config_monitoring_set";
                                ret.result = "error";
                                if (JsonProcess.CommandCallback != null)
                                {
                                    JsonProcess.CommandCallback(ret);
                                }
                            
                                return (JObject) ret;
                            }
                        }
                        else
                        {
                            ret.cmd = "config_monitoring_set";
                            ret.result = "error";
                            if (JsonProcess.CommandCallback != null)
                            {
                                JsonProcess.CommandCallback(ret);
                            }
                            
                            return (JObject) ret;
                        }
                    }
                }

                ret.cmd = "config_monitoring_set";
                ret.result = "ok";
                ret.disp_id = (int) json.disp_id;
                if (JsonProcess.CommandCallback != null)
                {
                    JsonProcess.CommandCallback(ret);
                }
                
                return (JObject) ret;
            }
            catch (Exception ex)
            {
                // Every failure, including one thrown by the callback, surfaces as
                // InvalidCommandException carrying only the message.
                throw new InvalidCommandException("MonitoringConfig.Set(): " + ex.Message);
            }
        }

        public static void ResetDefault(Central central, dynamic json)
        {
            try
            {
                string password = (string)json.password;
                // The password arrives as a hex string and is sent as the decoded bytes. No reply
                // is awaited.
                byte[] mesg = Lorrevio.CommonLib.Utils.HexToByteArray(password);
                byte[] buffer = CoreUtils.CmdCabecalhoLorrevio(133, 18, mesg.Length, central);
                Array.Copy(mesg, 0, buffer, 7, mesg.Length);
                central.Send(buffer);
            }
            catch (Exception ex)
            {
                throw new InvalidCommandException("PgmConfig.Reset(): " + ex.Message);
            }
        }
    }
}
