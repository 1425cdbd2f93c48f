/*
 * Turns binary replies from a DRALELIN panel reached over IP into JSON for the caller. Each static
 * method takes the Central holding that panel's state, the raw frame and a response object passed
 * by ref, then fills fields and returns the same object. Most of them first run the frame through
 * CoreUtils.VerifyCheckSumDRALELIN. RespPartition and RespCmdSet read what was recorded on the
 * Central when the request went out: the partition in process, or the command type, subcommand and
 * id. RespZonasAbertas and RespZonasDisparadas store bool arrays on the Central, and
 * RespZonasOpenDisp reads both, so both must run before it. Exceptions are caught and become error
 * fields instead of being rethrown.
 */
using Newtonsoft.Json.Linq;

using Lorrevio.CommonLib;
using Lorrevio.Database;



namespace WebReceiverCore
{
    /// <summary>
    /// Holds no state of its own: every method is static, and anything that must outlive one frame
    /// is written to the Central.
    /// </summary>
    class ModIpDRALELIN
    {
        /// <summary>
        /// Builds the get_model reply from fixed byte offsets in the frame. The catch returns the
        /// response with no error field, so a frame that is too short keeps only the fields set
        /// before the failing index.
        /// </summary>
        public static JObject RespGetModel(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                response["cmd"] = "get_model";
                response["origin"] = (int)central.Origin;

                // The model string is the product's base name from ProductParams, indexed by
                // product id, with the IP module's suffix from Model.GetModelModuloIp appended.
                response["model"] = Model.ProductParams[(int)central.ProductID.Value].model_string + Model.GetModelModuloIp(central.IdModIpCentral);
                response["comunicacao"] = "ip";

                // Versions are bytes joined by dots. For example, bytes 7 and 8 holding 2 and 1
                // give "2.1", and bytes 9 to 11 give a three-part firmware version the same way.
                response["hw_version"] = data[7] + "." + data[8];
                response["fw_version"] = data[9] + "." + data[10] + "." + data[11];
                response["timestamp"] = Utils.ArrayToInt(data, 17);

                // The MAC is read backwards, from byte 30 down to byte 25. So bytes 25..30 = 01 02
                // 03 04 05 06 become "06:05:04:03:02:01".
                response["mac_addr"] = data[30].ToString("X2");
                for (int i = 4; i >= 0; i--)
                    response["mac_addr"] += ":" + data[25 + i].ToString("X2");

                // Account pairs start at byte 31. If fewer than two bytes follow byte 30, the loop
                // adds nothing and "contas" is an empty array.
                if (data.Length >= 31)
                {
                    int particao = 1;
                    JArray contas = new JArray();

                    // Each account takes two bytes, low byte first. It is printed as four hex
                    // digits, high byte first, so 0x34, 0x12 gives "1234". No more than
                    // DRALELINNumParticoes accounts are listed.
                    for (int i = 31; i + 1 < data.Length; i += 2)
                    {
                        if (particao > central.DRALELINNumParticoes)
                            break;

                        JObject conta = new JObject();

                        conta["particao"] = particao;
                        conta["conta"] = data[i + 1].ToString("X2") + data[i].ToString("X2");

                        contas.Add(conta);
                        
                        particao++;
                    }

                    response["contas"] = contas;
                }

                return response;
            }
            catch
            {
                return response;
            }
        }

        /// <summary>
        /// Lists the arm state of each partition. Bits 0–7 of byte 9 are partitions 1–8, bits 0–7
        /// of byte 10 are 9–16, and bit 0 of byte 11 is reported as id 99. For example, with
        /// DRALELINNumParticoes = 10, byte 9 = 0x05 and byte 10 = 0x02, partitions 1, 3 and 10 are
        /// armada and the other seven are desarmada.
        /// </summary>
        public static JObject RespPartitions(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                response["cmd"] = "get_status_particoes";

                // A failed checksum returns with "cmd" and "error" set but no "result" array.
                if (!CoreUtils.VerifyCheckSumDRALELIN(data))
                {
                    response["error"] = "wrong message crc";
                    return response;
                }

                byte mascara_particao_0 = data[9];
                byte mascara_particao_8 = data[10];
                byte mascara_particao_16 = data[11];

                int numero_particoes = central.DRALELINNumParticoes;
                int numero_elitrificadores = central.DRALELINNumElitrificador;

                JArray partitions_status = new JArray();

                // Partitions are capped by DRALELINNumParticoes. With a count of 0 both loops add
                // nothing, and the list holds at most the id 99 entry.
                for (int i = 0; i < 8; i++)
                {
                    if (i >= numero_particoes)
                        break;

                    dynamic partition = new JObject();
                    partition["id"] = i + 1;
                    if ((mascara_particao_0 & (1 << i)) != 0)
                        partition["status"] = "armada";
                    else
                        partition["status"] = "desarmada";
                    partitions_status.Add(partition);
                }

                for (int i = 0; i < 8; i++)
                {
                    // Stops once the id would pass the configured count, so a count of 9 adds only
                    // id 9 from byte 10.
                    if ((i + 9) > numero_particoes)
                        break;

                    dynamic partition = new JObject();
                    partition["id"] = i + 9;
                    if ((mascara_particao_8 & (1 << i)) != 0)
                        partition["status"] = "armada";
                    else
                        partition["status"] = "desarmada";
                    partitions_status.Add(partition);
                }

                // The id 99 entry is added only when the Central has at least one elitrificador
                // configured, whatever the partition count.
                if (numero_elitrificadores > 0)
                {
                    dynamic partition = new JObject();
                    partition["id"] = 99;
                    if ((mascara_particao_16 & (1 << 0)) != 0)
                        partition["status"] = "armada";
                    else
                        partition["status"] = "desarmada";
                    partitions_status.Add(partition);
                }

                response["result"] = partitions_status;

                return response;
            }
            catch
            {
                // "cmd" is set again because the exception may have been thrown before the first
                // assignment.
                response["cmd"] = "get_status_particoes";
                response["error"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// State of the single partition held in DRALELINGetPartitionInProcess. For example, partition
        /// 11 is read from bit 2 of byte 10. Any number other than 1–16 or 99 leaves "status"
        /// unset.
        /// </summary>
        public static JObject RespPartition(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                response["cmd"] = "get_particao";

                if (!CoreUtils.VerifyCheckSumDRALELIN(data))
                {
                    response["error"] = "wrong message crc";
                    return response;
                }

                byte mascara_particao_0 = data[9];
                byte mascara_particao_8 = data[10];
                byte mascara_particao_16 = data[11];

                // "ativada" is always true here, whatever the masks hold.
                response["particao"] = central.DRALELINGetPartitionInProcess;
                response["ativada"] = true;

                //particao
                if ((central.DRALELINGetPartitionInProcess) <= 8)
                {
                    if ((mascara_particao_0 & (1 << (central.DRALELINGetPartitionInProcess - 1))) != 0)
                        response["status"] = "armada";
                    else
                        response["status"] = "desarmada";
                }
                else if ((central.DRALELINGetPartitionInProcess) > 8 && (central.DRALELINGetPartitionInProcess) < 17)
                {
                    if ((mascara_particao_8 & (1 << (central.DRALELINGetPartitionInProcess - 9))) != 0)
                        response["status"] = "armada";
                    else
                        response["status"] = "desarmada";
                }
                else if ((central.DRALELINGetPartitionInProcess) == 99)
                {
                    if ((mascara_particao_16 & (1 << (0))) != 0)
                        response["status"] = "armada";
                    else
                        response["status"] = "desarmada";
                }

                // The account is not taken from the frame. It is looked up through
                // CentralController, first mapping the Central's Uuid to its id and then asking
                // for that partition's account.
                int id_central_response = CentralController.GetIdCentral(central.Uuid);
                response["conta"] = CentralController.GetContaPartCentral(id_central_response, central.DRALELINGetPartitionInProcess);

                // dados sem uso
                response["disparada"] = false;
                response["t_entrada_1"] = 0;
                response["t_entrada_2"] = 0;
                response["t_saida"] = 0;

                return response;
            }
            catch
            {
                // Database lookups run inside the try, so a failure there also ends up as
                // wrong_cmd.
                response["cmd"] = "get_particao";
                response["error"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Result of the last set command. Byte 9 is the panel's result code. The reply names the
        /// action recorded in DRALELIN_Tipo_Cmd_Set / DRALELIN_Tipo_SubCmd_Set: 193 is partition arm (1) or
        /// disarm (0), 195 is zone bypass, and 199 is PGM on (1) or off (0). A code not listed
        /// leaves the response unchanged.
        /// </summary>
        public static JObject RespCmdSet(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                // Byte 9 is read without a checksum check, so any frame of at least ten bytes is
                // interpreted.
                int response_result_code = data[9];

                switch (response_result_code)
                {
                    // Only code 190 fills in the target id (part, zona or pgm) and the new state.
                    // The sleep blocks the calling thread for one second on every success before
                    // the reply is built.
                    case 190:

                        //Espera para encerrar o modo Programação
                        System.Threading.Thread.Sleep(1000);

                        //Armar partição
                        if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_partition";
                            response["part"] = central.DRALELIN_Id_Cmd_Set;
                            response["status"] = "armada";
                        }
                        //Desarmar partição
                        else if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_partition";
                            response["part"] = central.DRALELIN_Id_Cmd_Set;
                            response["status"] = "desarmada";
                        }
                        //Bypassar Zona
                        else if (central.DRALELIN_Tipo_Cmd_Set == 195)
                        {
                            response["cmd"] = "bypass";
                            response["zona"] = central.DRALELIN_Id_Cmd_Set;
                            response["bypassed"] = true;
                        }
                        //Programa
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_pgm";
                            response["pgm"] = central.DRALELIN_Id_Cmd_Set;
                            response["ativada"] = true;
                        }
                        //Programa off
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_pgm";
                            response["pgm"] = central.DRALELIN_Id_Cmd_Set;
                            response["ativada"] = false;
                        }
                        //Desconhecido
                        else
                        {
                            response["cmd"] = "wrong_cmd";
                        }
                        break;

                    // These four codes only name the command kind and add an error. 169 gives "no
                    // program" and the other three give "no permission".
                    case 160:
                    case 169:
                    case 170:
                    case 171:

                        //Armar partição
                        if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_partition";
                        }
                        //Desarmar partição
                        else if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_partition";
                        }
                        //Bypassar Zona
                        else if (central.DRALELIN_Tipo_Cmd_Set == 195)
                        {
                            response["cmd"] = "bypass";
                        }
                        //Programa
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_pgm";
                        }
                        //Programa off
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_pgm";
                        }
                        //Desconhecido
                        else
                        {
                            response["cmd"] = "wrong_cmd";
                        }

                        if (response_result_code == 169)
                            response["error"] = "no program";
                        else
                            response["error"] = "no permission";
                        break;

                    // A wrong password is reported the same way whatever command was pending.
                    case 161:
                        response["cmd"] = "password";
                        response["error"] = "wrong password";
                        break;

                    // Handled like the 160 group, but the error is always "no permission".
                    case 168:

                        //Armar partição
                        if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_partition";
                        }
                        //Desarmar partição
                        else if (central.DRALELIN_Tipo_Cmd_Set == 193 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_partition";
                        }
                        //Bypassar Zona
                        else if (central.DRALELIN_Tipo_Cmd_Set == 195)
                        {
                            response["cmd"] = "bypass";
                        }
                        //Programa
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 1)
                        {
                            response["cmd"] = "update_pgm";
                        }
                        //Programa off
                        else if (central.DRALELIN_Tipo_Cmd_Set == 199 && central.DRALELIN_Tipo_SubCmd_Set == 0)
                        {
                            response["cmd"] = "update_pgm";
                        }
                        //Desconhecido
                        else
                        {
                            response["cmd"] = "wrong_cmd";
                        }

                        response["error"] = "no permission";
                        break;
                }

                return response;
            }
            catch
            {
                // Reached when the frame has fewer than ten bytes or reading the Central throws.
                // Any fields already written stay in the response.
                response["cmd"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Fills DRALELINMascZonesOpen and leaves the response untouched on success;
        /// RespZonasOpenDisp later builds the zone list from it. Byte 9 gives how many mask bytes
        /// follow, and from byte 10 on each bit is one zone, lowest bit first. For example, byte 9
        /// = 2, byte 10 = 0x81 and byte 11 = 0x01 with 12 zones marks zones 1, 8 and 9 open.
        /// </summary>
        public static JObject RespZonasAbertas(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                // The array is replaced before the checksum test, so a bad frame leaves every zone
                // false and the previous state is lost.
                central.DRALELINMascZonesOpen = new bool[central.DRALELINNumZonas];
                
                if (!CoreUtils.VerifyCheckSumDRALELIN(data))
                {
                    response["cmd"] = "get_status_zonas";
                    response["error"] = "wrong_crc";
                    return response;
                }

                //Status das 32 Zonas
                int index_num_bytes = data[9];
                for (int i = 0; i < index_num_bytes; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        int index_zona_aberta = i * 8 + j;

                        // Only the inner loop breaks. Later outer passes also break at once, so
                        // mask bytes beyond the zone count are ignored.
                        if (index_zona_aberta >= central.DRALELINNumZonas)
                            break;

                        // If byte 9 claims more mask bytes than the frame holds, this read throws.
                        // The array then keeps the bits read so far, and the catch reports
                        // wrong_cmd.
                        if ((data[10 + i] & (1 << j)) != 0)
                            central.DRALELINMascZonesOpen[index_zona_aberta] = true;
                        else
                            central.DRALELINMascZonesOpen[index_zona_aberta] = false;
                    }
                }

                return response;
            }
            catch
            {
                response["cmd"] = "get_status_zonas";
                response["error"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Same layout and flow as RespZonasAbertas, but the bits land in DRALELINMascZonesDisp,
        /// the triggered mask that RespZonasOpenDisp reports as "disparada".
        /// </summary>
        public static JObject RespZonasDisparadas(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                // As with the open mask, a failed checksum still leaves a fresh all-false array in
                // place of the old one.
                central.DRALELINMascZonesDisp = new bool[central.DRALELINNumZonas];

                if (!CoreUtils.VerifyCheckSumDRALELIN(data))
                {
                    response["cmd"] = "get_status_zonas";
                    response["error"] = "wrong_crc";
                    return response;
                }

                //Status das 32 Zonas
                int index_num_bytes = data[9];
                for (int i = 0; i < index_num_bytes; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        int index_zona_disparada = i * 8 + j;

                        if (index_zona_disparada >= central.DRALELINNumZonas)
                            break;

                        if ((data[10 + i] & (1 << j)) != 0)
                            central.DRALELINMascZonesDisp[index_zona_disparada] = true;
                        else
                            central.DRALELINMascZonesDisp[index_zona_disparada] = false;
                    }
                }

                return response;
            }
            catch
            {
                response["cmd"] = "get_status_zonas";
                response["error"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// Merges the open and triggered arrays into one list, numbering zones from 1. If either
        /// array is unset or shorter than DRALELINNumZonas, indexing throws and the catch reports
        /// wrong_cmd.
        /// </summary>
        public static JObject RespZonasOpenDisp(Central central, ref dynamic response)
        {
            try
            {
                response["cmd"] = "get_status_zonas";

                JArray result = new JArray();

                // A zone count of 0 gives an empty result array, not an error.
                for (int i = 0; i < central.DRALELINNumZonas; i++)
                {
                    dynamic zona = new JObject();

                    zona["zona"] = i + 1;
                    // The triggered and open flags are independent, so a zone can be reported as
                    // both closed and disparada.
                    zona["disparada"] = central.DRALELINMascZonesDisp[i];

                    if (central.DRALELINMascZonesOpen[i])
                        zona["status"] = "aberta";
                    else
                        zona["status"] = "fechada";

                    result.Add(zona);
                }

                response["result"] = result;

                return response;
            }
            catch
            {
                response["cmd"] = "get_status_zonas";
                response["error"] = "wrong_cmd";
                return response;
            }
        }

        /// <summary>
        /// PGM outputs come from two bytes, byte 9 for PGMs 1–8 and byte 10 for 9–16. The list is
        /// capped by DRALELINNumPGM. For example, PGM 10 is bit 1 of byte 10.
        /// </summary>
        public static JObject RespGetPGM(Central central, byte[] data, ref dynamic response)
        {
            try
            {
                // The checksum is tested before "cmd" is set, which is why the failure branch sets
                // "cmd" itself.
                if (!CoreUtils.VerifyCheckSumDRALELIN(data))
                {
                    response["cmd"] = "get_pgm";
                    response["error"] = "wrong_crc";
                    return response;
                }

                response["cmd"] = "get_pgm";

                //Status das PGMs
                JArray result = new JArray();

                // The frame always carries two PGM bytes. With DRALELINNumPGM of 8 or less, the
                // second pass breaks on its first bit.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        int index_pgm = i * 8 + j;

                        if (index_pgm >= central.DRALELINNumPGM)
                            break;
                        
                        dynamic pgm = new JObject();
                        
                        pgm["pgm"] = index_pgm + 1;
                        // The flag is a plain bool; there is no armada/desarmada string as there
                        // is for partitions.
                        pgm["ativada"] = (data[9 + i] & (1 << j)) != 0;

                        result.Add(pgm);
                    }
                }

                response["result"] = result;

                return response;
            }
            catch
            {
                // Reached when the frame is shorter than eleven bytes or reading the Central
                // throws.
                response["cmd"] = "get_pgm";
                response["error"] = "wrong_cmd";
                return response;
            }
        }
    }
}
