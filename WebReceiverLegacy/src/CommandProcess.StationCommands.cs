/*
 * Decodes a station command frame and either sends the matching JSON command through SendJSON or
 * updates the shared bypassZonas table. A frame must start with the bytes 0xb3 0x36, byte 2
 * selects the command, and the bytes after it carry the argument. Any exception, including an
 * index error from a frame that is too short, is caught and logged here, so no caller ever sees
 * it.
 */
using Lorrevio.CommonLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace WebReceiverLegacy
{
    partial class CommandProcess
    {
        public void Process(byte[] data)
        {
            try
            {

                dynamic answer = new JObject();

                // Frames with a different header are dropped with no log entry.
                if (data[0] != 0xb3 || data[1] != 0x36)
                    return;

                switch (data[2])
                {
                    case 0x01: // Arma partição

                        answer.cmd = "arma_particao";
                        // Byte 3 is copied as is into the id.
                        answer.id = data[3];

                        JArray options = new JArray();
                        options.Add("instant");

                        answer.option = options;

                        Print("arme particao " + answer.id);
                        SendJSON(answer);
                        break;

                    case 0x02: // Desarma partição

                        answer.cmd = "desarma_particao";
                        answer.id = data[3];

                        Print("desarme particao " + answer.id);
                        SendJSON(answer);
                        break;

                    case 0x03: // Ativa PGM

                        answer.cmd = "set_pgm";
                        answer.pgm = data[3];
                        answer.ativar = true;

                        Print("ativacao PGM " + answer.pgm);
                        SendJSON(answer);
                        break;

                    case 0x04: // Desativa PGM

                        answer.cmd = "set_pgm";
                        answer.pgm = data[3];
                        answer.ativar = false;

                        Print("desativacao PGM " + answer.pgm);
                        SendJSON(answer);
                        break;

                    case 0x05: // Bypass Zona

                        // Bytes 3 to 6 form a 32-zone mask: bit j of byte 3+i gives zone 8*i+j.
                        // For example, bit 0 of byte 4 maps to zone 8.
                        for(int i = 0; i < 4; i++)
                        {
                            for(int j = 0; j < 8; j++)
                            {
                                byte bit = (byte)((data[3+i] >> j) & 0x01);

                                // Entry shifted right by 7 is compared with the requested bit. For
                                // example, 0x80 with bit 1 stores 0, and 0 with bit 1 stores 1.
                                if(bypassZonas[8*i+j] >> 7 != bit)
                                {
                                    bypassZonas[8*i+j] = 1;
                                }
                                else
                                {
                                    bypassZonas[8*i+j] = 0;
                                }
                            }
                        }

                        Print("Comando bypass");
                        CheckBypass();
                        break;

                    case 0x18: // Status

                        Print("Status requisitado");
                        // No JSON is sent here.
                        StartMount();

                        break;
                }

            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the message.
                Utils.PrintError(e.StackTrace);
            }
        }
    }
}
