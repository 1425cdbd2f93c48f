using System;
using Lorrevio.CommonLib;
using Newtonsoft.Json.Linq;
using WebReceiverCore.Core.CentralToServer;
using WebReceiverCore.Core.CentralToServer.Config;

namespace WebReceiverCore
{
    /// <summary>
    /// Pacotes recebidos das centrais (já logadas): despacha pelo comando (data[0]) para o decodificador.
    /// </summary>
    public static class PacketProcess
    {
        public static Action<Evento> EventCallback;
        public static WebReceiver.CommandCallback CommandCallback;

        public static byte[] CreatePacketToSend(Central central, int cmd, int sub, byte[] data)
        {
            try
            {
                var packet = CoreUtils.CmdCabecalhoLorrevio(cmd, sub, data.Length, central);
                Array.Copy(data, 0, packet, 7, data.Length);
                return packet;
            }
            catch (Exception ex)
            {
                Utils.PrintError("CreatePacketToSend(): " + ex.Message);
                return null;
            }
        }

        public static void Process(Central central, byte[] data)
        {
            try
            {
                JObject resposta = null;
                var modIp = central.CentralModIP?.ToUpper() ?? "";
                switch (data[0])
                {
                    case 0x00:
                        resposta = ModelInfo.Process(central, data);
                        break;
                    case 0x01:
                        resposta = Zone.Process(central, data);
                        break;
                    case 0x02:
                        resposta = Partition.Process(central, data);
                        break;
                    case 0x03:
                        EventPacket.ProcessEvent(central, data);
                        break;
                    case 0x04:
                        resposta = Token.Process(data);
                        break;
                    case 0x05:
                        if (modIp.Contains("PARADOX MG"))
                            resposta = PayloadModIpParadox.Process(central, data);
                        else if (modIp.Contains("DRALELIN"))
                            resposta = PayloadModIpDRALELIN.Process(central, data);
                        break;
                    case 0x08:
                        resposta = Firmware.Process(central, data);
                        break;
                    case 0x09:
                        resposta = Diagnostics.Process(central, data);
                        break;
                    case 0x0A:
                        if (modIp.Contains("CONTACT ID"))
                            resposta = PayloadModIpContactID.Process(central, data);
                        else
                            resposta = PGM.Process(central, data);
                        break;
                    case 0x0C:
                        resposta = Trouble.Process(data);
                        break;
                    case 0x80:
                        resposta = ZoneConfig.Process(central, data);
                        break;
                    case 0x81:
                        resposta = PartitionConfig.Process(data);
                        break;
                    case 0x82:
                        resposta = UserConfig.Process(data);
                        break;
                    case 0x83:
                        resposta = PgmConfig.Process(central, data);
                        break;
                    case 0x84:
                        resposta = NetworkConfig.Process(data);
                        break;
                    case 0x85:
                        resposta = MonitoringConfig.Process(central, data);
                        break;
                    case 0x86:
                        resposta = DateTimeConfig.Process(data);
                        break;
                    case 0x87:
                        resposta = SystemConfig.Process(central, data);
                        break;
                    case 0x88:
                        resposta = Privilege.Process(data);
                        break;
                    case 0x8B:
                        resposta = BellConfig.Process(central, data);
                        break;
                    case 0x8C:
                        resposta = KeypadConfig.Process(central, data);
                        break;
                    default:
                        Utils.PrintError((central.MacAddr ?? central.Uuid) + " Pacote desconhecido: " + BitConverter.ToString(data));
                        break;
                }

                // Respostas sem "cmd" (ou null) não vão para a interface
                if (resposta != null && resposta.ContainsKey("cmd"))
                {
                    resposta["device"] = central.Uuid;
                    CommandCallback?.Invoke(resposta);
                }
            }
            catch (Exception ex)
            {
                Utils.PrintError("PacketProcess.Process(): " + ex.Message);
            }
        }
    }
}
