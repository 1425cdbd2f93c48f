/*
 * Turns one monitoring setting, taken from a dynamic JSON-like object, into a command frame for
 * the central; the setting is picked by subcommand number. Each case checks with config.HasField
 * that its key is present. It then compares the new value with the matching static value in
 * CentralToServer MonitoringConfig.Param and builds a frame only when they differ, so an unchanged
 * setting yields null. Frames come from MontCmdPasswd, sized to the payload. The payload is
 * written from index 3 onward: a flag byte, a little-endian 16-bit number, a single character, a
 * bit field or ASCII text. Any exception raised while building also yields null.
 */
using System;
using System.Text;
using WebReceiverCore.Core.CentralToServer;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class MonitoringConfig
    {
        /// <summary>
        /// Returns the frame for one subcommand, or null in these cases: the number has no case,
        /// the key is absent, the value matches the stored one, the value asks for nothing to be
        /// sent, or reading or converting the value throws.
        /// </summary>
        public static byte[] Set_Monitoring(int subcomando, dynamic json, ConfigUtils config, Central central)
        {
            // Used only by subcommand 34, which resets it before building its bit field.
            byte campo = 0;
            // Stays null unless a case assigns a frame, so every path that builds nothing returns
            // null.
            byte[] bytesConfig = null;

            try
            {
                switch (subcomando)
                {
                    case 1:
                        // Flag setting in a 4-byte frame. For example, a stored value of false and
                        // a json value of true give byte 3 = 1; a json value of false or anything
                        // not equal to true gives 0.
                        if (config.HasField("monitM1Hab", 1) && !(json.monitM1Hab == WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM1Hab))
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitM1Hab == true) ? 1 : 0);
                        }
                        break;
                    case 3:
                        if (config.HasField("monitM1Url", 1) && ((string)json.monitM1Url) != (WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM1Url))
                        {
                            // One byte more than the text holds its NUL terminator, left zero.
                            // For example, "abc" makes a 7-byte frame with bytes 3..6 =
                            // 'a','b','c',0. The json value is left as it is, so a resend of this
                            // key builds the same frame.
                            int tamBytes = ((string)json.monitM1Url).Length + 4;
                            bytesConfig = MontCmdPasswd(json, tamBytes);

                            byte[] aux = Encoding.ASCII.GetBytes((string)json.monitM1Url);
                            for (int i = 0; i < aux.Length; ++i)
                            {
                                bytesConfig[3 + i] = aux[i];
                            }
                        }
                        break;
                    case 5:
                        if (config.HasField("monitM1Porta", 1) && ((string)json.monitM1Porta) != (WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM1Porta))
                        {
                            bytesConfig = MontCmdPasswd(json, 5);
                            // The empty-string check keeps Convert.ToInt32 from seeing "", which
                            // would throw and end in the catch with null.
                            if (((string)json.monitM1Porta).Length > 0)
                            {
                                // Port goes out low byte first. For example, "8080" is 0x1F90, so
                                // byte 3 = 0x90 and byte 4 = 0x1F. Above 65535 only the low 16
                                // bits survive: "70000" is 0x11170 and gives 0x70, 0x11.
                                bytesConfig[3] = (byte)(Convert.ToInt32((string)json.monitM1Porta) & 0xFF);
                                bytesConfig[4] = (byte)((Convert.ToInt32((string)json.monitM1Porta) >> 8) & 0xFF);
                            }
                            else
                            {
                                // An empty port string is sent as 0 rather than skipped.
                                bytesConfig[3] = 0;
                                bytesConfig[4] = 0;
                            }

                        }
                        break;
                    case 6:
                        // Unlike the other text keys, the password is not compared with a stored
                        // value, so it is sent each time it is present, non-empty and not
                        // overridden by the no-password flag.
                        if (config.HasField("monitM1Senha", 1))
                        {
                            // When the no-password flag is set to true, the break leaves the
                            // switch with no frame, whatever the password holds.
                            if (config.HasField("monitM1SemSenha", 1) && json.monitM1SemSenha == true)
                                break;

                            // An empty password builds nothing and the method returns null.
                            if (((string)json.monitM1Senha).Length != 0)
                            {
                                // Sized with +3, so unlike the +4 text fields there is no spare
                                // byte after the text. For example, "1234" makes a 7-byte frame
                                // whose bytes 3..6 are the four characters.
                                int tamBytes = ((string)json.monitM1Senha).Length + 3;
                                bytesConfig = MontCmdPasswd(json, tamBytes);

                                byte[] aux = Encoding.ASCII.GetBytes((string)json.monitM1Senha);
                                for (int i = 0; i < aux.Length; ++i)
                                {
                                    bytesConfig[3 + i] = aux[i];
                                }
                            }
                        }
                        break;
                    case 8:
                        // Same pattern as subcommand 1, for the monitM2Hab key.
                        if (config.HasField("monitM2Hab", 1) && !(json.monitM2Hab == WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM2Hab))
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitM2Hab == true) ? 1 : 0);
                        }
                        break;
                    case 10:
                        // Same sizing and copy as subcommand 3, for monitM2Url.
                        if (config.HasField("monitM2Url", 1) && ((string)json.monitM2Url) != (WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM2Url))
                        {
                            int tamBytes = ((string)json.monitM2Url).Length + 4;
                            bytesConfig = MontCmdPasswd(json, tamBytes);

                            byte[] aux = Encoding.ASCII.GetBytes((string)json.monitM2Url);
                            for (int i = 0; i < aux.Length; ++i)
                            {
                                bytesConfig[3 + i] = aux[i];
                            }
                        }
                        break;
                    case 12:
                        // Same little-endian port encoding as subcommand 5, including the 0,0
                        // result for an empty string.
                        if (config.HasField("monitM2Porta", 1) && ((string)json.monitM2Porta) != (WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM2Porta))
                        {
                            bytesConfig = MontCmdPasswd(json, 5);
                            if (((string)json.monitM2Porta).Length > 0)
                            {
                                bytesConfig[3] = (byte)(Convert.ToInt32((string)json.monitM2Porta) & 0xFF);
                                bytesConfig[4] = (byte)((Convert.ToInt32((string)json.monitM2Porta) >> 8) & 0xFF);
                            }
                            else
                            {
                                bytesConfig[3] = 0;
                                bytesConfig[4] = 0;
                            }

                        }
                        break;
                    case 13:
                        // Same rules as subcommand 6: no comparison with a stored value, and
                        // nothing is sent when the no-password flag is true or the text is empty.
                        if(config.HasField("monitM2Senha", 1))
                        {
                            if (config.HasField("monitM2SemSenha", 1) && json.monitM2SemSenha == true)
                                break;

                            if (((string)json.monitM2Senha).Length != 0)
                            {
                                int tamBytes = ((string)json.monitM2Senha).Length + 3;
                                bytesConfig = MontCmdPasswd(json, tamBytes);

                                byte[] aux = Encoding.ASCII.GetBytes((string)json.monitM2Senha);
                                for (int i = 0; i < aux.Length; ++i)
                                {
                                    bytesConfig[3 + i] = aux[i];
                                }
                            }
                        }
                        break;
                    case 15:
                        if (config.HasField("monitModOp", 1) && ((string)json.monitModOp) != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitModOp)
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            // Only the exact, case-sensitive string "backup" gives 'b'. Any other
                            // value gives 'd', including "Backup" and "".
                            bytesConfig[3] = (byte)((((string)json.monitModOp) == "backup") ? 'b' : 'd');
                        }
                        break;

                    case 17:
                        // Flag frames for these keys follow subcommand 1: 4 bytes, with byte 3 set
                        // to 1 for true and 0 otherwise.
                        if(config.HasField("monitHabRadio", 1) && json.monitHabRadio != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitHabRadio)
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitHabRadio == true) ? 1 : 0);
                        }
                        break;

                    case 20:
                        if(config.HasField("monitHabGprs", 1) && json.monitHabGprs != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitHabGprs)
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitHabGprs == true) ? 1 : 0);
                        }
                        break;

                    case 22:
                        if(config.HasField("monitGPRS_APN", 1))
                        {
                            // Uses the +4 sizing of subcommand 3. An empty APN that differs from
                            // the stored one still produces a 4-byte frame that carries no text.
                            if(((string)json.monitGPRS_APN) != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitGPRS_APN)
                            {
                                // For example, the APN "web" gives 3 + 4 = 7 bytes, with 'w', 'e'
                                // and 'b' at indexes 3..5.
                                int tamBytes = ((string)json.monitGPRS_APN).Length + 4;
                                bytesConfig = MontCmdPasswd(json, tamBytes);

                                Byte[] aux = Encoding.ASCII.GetBytes((string)json.monitGPRS_APN);
                                for (int i = 0; i < aux.Length; ++i)
                                {
                                    bytesConfig[3 + i] = aux[i];
                                }
                            }
                        }
                        break;

                    case 24:
                        if(config.HasField("monitGPRS_Login", 1))
                        {
                            // Same text rule as the APN, applied to the GPRS login.
                            if(((string)json.monitGPRS_Login) != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitGPRS_Login)
                            {
                                int tamBytes = ((string)json.monitGPRS_Login).Length + 4;
                                bytesConfig = MontCmdPasswd(json, tamBytes);

                                Byte[] aux = Encoding.ASCII.GetBytes((string)json.monitGPRS_Login);
                                for (int i = 0; i < aux.Length; ++i)
                                {
                                    bytesConfig[3 + i] = aux[i];
                                }
                            }
                        }
                        break;

                    case 26:
                        if(config.HasField("monitGPRS_Pwd", 1))
                        {
                            // Same text rule as the APN, applied to the GPRS password. Unlike
                            // subcommands 6 and 13, an empty value is still sent here.
                            if(((string)json.monitGPRS_Pwd) != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitGPRS_Pwd)
                            {
                                int tamBytes = ((string)json.monitGPRS_Pwd).Length + 4;
                                bytesConfig = MontCmdPasswd(json, tamBytes);

                                Byte[] aux = Encoding.ASCII.GetBytes((string)json.monitGPRS_Pwd);
                                for (int i = 0; i < aux.Length; ++i)
                                {
                                    bytesConfig[3 + i] = aux[i];
                                }
                            }
                        }
                        break;

                    case 28:
                        // Flag frames as in subcommand 1, one per key.
                        if(config.HasField("monitM1DRALELINMode", 1) && json.monitM1DRALELINMode != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM1DRALELINMode)
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitM1DRALELINMode == true) ? 1 : 0);
                        }
                        break;
                    case 30:
                        if(config.HasField("monitM2DRALELINMode", 1) && json.monitM2DRALELINMode != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM2DRALELINMode)
                        {
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = (byte)((json.monitM2DRALELINMode == true) ? 1 : 0);
                        }
                        break;
                    case 32:
                        if(config.HasField("monitGPRS_PIN", 1) && json.monitGPRS_PIN != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitGPRS_PIN)
                        {
                            // The PIN is packed low byte first, like the ports. For example,
                            // "1234" is 0x04D2 and gives byte 3 = 0xD2 and byte 4 = 0x04.
                            // Non-numeric text makes Convert.ToInt32 throw, which ends in null.
                            if(((string)json.monitGPRS_PIN).Length > 0)
                            {
                                bytesConfig = MontCmdPasswd(json, 5);
                                bytesConfig[3] = (byte)(Convert.ToInt32((string)json.monitGPRS_PIN) & 0xFF);
                                bytesConfig[4] = (byte)((Convert.ToInt32((string)json.monitGPRS_PIN) >> 8) & 0xFF);
                            }
                            else
                            {
                                bytesConfig = MontCmdPasswd(json, 5);
                                // An empty PIN is sent as 0xFF 0xFF, whereas an empty port is sent
                                // as 0,0.
                                bytesConfig[3] = 0xFF;
                                bytesConfig[4] = 0xFF;
                            }
                        }
                        break;
                    case 34:
                        // Both flags travel in one byte, so both keys must be present for a frame
                        // to be built at all.
                        if(config.HasField("monitM1SemSenha", 1) && config.HasField("monitM2SemSenha", 1))
                        {
                            campo = 0;
                            // A frame is built when at least one of the two flags differs from its
                            // stored value; when both match, the break returns null.
                            if(!(json.monitM1SemSenha != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM1SemSenha ||
                                json.monitM2SemSenha != WebReceiverCore.Core.CentralToServer.Config.MonitoringConfig.Param.monitM2SemSenha))
                            {
                                break;
                            }

                            // The frame carries the full current state of both flags, not only the
                            // one that changed.
                            if(json.monitM1SemSenha == true)
                            {
                                // monitM1SemSenha sets bit 0 and monitM2SemSenha sets bit 1. For
                                // example, true and false give 0b01, and true and true give 0b11.
                                campo |= 0b01;
                            }
                            if(json.monitM2SemSenha == true)
                            {
                                campo |= 0b10;
                            }
                            bytesConfig = MontCmdPasswd(json, 4);
                            bytesConfig[3] = campo;
                        }
                        break;

                    // Subcommand numbers with no case, such as 2 or 4, return null.
                    default:
                        break;
                }
                // Returns either the single frame built above or null; at most one case runs per
                // call.
                return bytesConfig;
            }
            catch
            {
                // Any exception lands here: a member missing from the dynamic object, a failed
                // string cast, or a failed number conversion. All of them look the same to the
                // caller as having nothing to send.
                return null;
            }
        }
    }
}
