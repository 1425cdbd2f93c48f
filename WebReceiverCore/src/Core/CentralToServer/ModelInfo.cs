/*
 * Turns a binary get-model frame from a central into a JSON "get_model" reply and records what it
 * learns. Process picks a parser by the second byte of the frame. GetCentralInfo clears any
 * IP-module link and reads versions, MAC and GPRS firmware. It then stores changed firmware and
 * non-zero partition accounts through the controllers. GetCentralInfoModIp saves the IP module id
 * from the frame and reads accounts with rules that depend on the module model name. Both parsers
 * catch every exception and return whatever fields were filled before the failure.
 */
#pragma warning disable CS1591, CS0108, CS0114, CS0472, CS8765
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.Database;
using Lorrevio.CommonLib;

namespace WebReceiverCore.Core.CentralToServer
{
    internal class ModelInfo
    {
        public static JObject? GetCentralInfo(Central central, byte[] data)
        {
            dynamic dataRetorno = new JObject();

            try
            {
                // The stored centrals for this Uuid are fetched here and searched by MAC further
                // down.
                var centrals = Central.GetCentral(central.Uuid);

                // A frame of type 1 comes from a central with no IP module, so the module link is
                // reset to empty and -1 and saved before parsing.
                central.CentralModIP = "";
                central.IdModIpCentral = -1;
                CentralController.UpdateIdModIpCentral(central);

                dataRetorno["cmd"] = "get_model";
                dataRetorno["origin"] = ((int)central.Origin);
                dataRetorno["model"] = Model.ProductParams[(int)central.ProductID!.Value].model_string;
                dataRetorno["comunicacao"] = "ip";
                dataRetorno["hw_version"] = data[7] + "." + data[8];
                dataRetorno["fw_version"] = data[9] + "." + data[10] + "." + data[11];
                dataRetorno["timestamp"] = Utils.ArrayToInt(data, 16);
                // The MAC is built from bytes 30 down to 25, so the frame holds it in reverse. For
                // example, bytes 25..30 = 01 02 03 04 05 06 give "06:05:04:03:02:01".
                dataRetorno["mac_addr"] = data[30].ToString("X2");
                for (int i = 4; i >= 0; i--)
                {
                    dataRetorno["mac_addr"] += ":" + data[25 + i].ToString("X2");
                }

                // "0.0" stays the reply value unless the firmware check below finds a GPRS byte.
                dataRetorno["fw_gprs"] = "0.0";

                string fw_version = dataRetorno["fw_version"];
                string modelName = Model.ProductParams[(int)central.ProductID!].model_string;

                // A GPRS firmware byte is read only for these product ids, and only above each
                // id's own minimum firmware, compared as integers from ConvertFwVersionToInt.
                if ((central.ProductID == 0 && (Utils.ConvertFwVersionToInt(fw_version) > 1033)) ||
                (central.ProductID == 2 && (Utils.ConvertFwVersionToInt(fw_version) > 1032)) ||
                (central.ProductID == 4 && (Utils.ConvertFwVersionToInt(fw_version) > 65793)) ||
                (central.ProductID == 7 && (Utils.ConvertFwVersionToInt(fw_version) > 65536)))
                {
                    int fw_gprs_pos = 31;
                    int finalPos = 0;
                    if (modelName.IndexOf("128") >= 0)
                    {
                        // "128" models keep the GPRS byte after 16 account bytes (position 47),
                        // others after 4 (position 35). The length check below skips the read on
                        // shorter frames. The nibbles become the version, e.g. 0x23 gives "2.3".
                        finalPos = fw_gprs_pos + 16;
                    }
                    else
                    {
                        finalPos = fw_gprs_pos + 4;
                    }

                    if (finalPos < data.Length)
                    {
                        dataRetorno["fw_gprs"] = (data[finalPos] >> 4) + "." + (data[finalPos] & 0x0F);

                    }

                    Utils.PrintDebug((string)dataRetorno["mac_addr"] + " -  ModelInfo - Connected");
                }

                // A first connection has no MacAddr yet: the reply gives it, so the lookup finds it.
                central.MacAddr = dataRetorno["mac_addr"];
                var c = centrals.Find(x => x.MacAddr == (string)dataRetorno["mac_addr"]);


                if (c != null)
                {
                    c.ConnectionGPRS = null;
                    // ConnectionGPRS is stamped only when the origin is 2, and is cleared
                    // otherwise.
                    if ((int)dataRetorno["origin"] == 2) c.ConnectionGPRS = DateTime.Now;

                    // The firmware is written back when either version differs from the stored
                    // one, and also on every origin-2 connection.
                    if (c.VersaoFW != (string)dataRetorno["fw_version"] || c.FwGprs != (string)dataRetorno["fw_gprs"] || (int)dataRetorno["origin"] == 2)
                    {
                        c.VersaoFW = dataRetorno["fw_version"];
                        c.FwGprs = dataRetorno["fw_gprs"];
                        CentralController.UpdateFwVersion(c);
                    }
                }

                // The bound covers the account bytes starting at 31. With 47 the loop reads pairs
                // 31..45, and with 35 it reads pairs 31 and 33. A shorter frame skips accounts
                // entirely.
                int account_limit = 0;
                if (modelName.IndexOf("128") >= 0)
                {

                    account_limit = 47;
                }
                else
                {
                    account_limit = 35;
                }

                if (data.Length >= account_limit)
                {
                    //Account pos from 31 to 46
                    int iAccount = 1;
                    JArray accounts = new JArray();
                    for (int i = 31; i < account_limit; i += 2)
                    {
                        // At most four partitions are kept, and only non-zero accounts use up a
                        // partition number.
                        if (iAccount > 4) break;

                        // Each account is little-endian. Bytes 0x34, 0x12 give "1234".
                        string acc = data[i + 1].ToString("X2") + data[i].ToString("X2");
                        if (acc != "0000")
                        {
                            dynamic acObj = new JObject();
                            acObj.particao = iAccount;
                            acObj.conta = acc;
                            accounts.Add(acObj);
                            iAccount++;
                        }
                    }
                    dataRetorno["contas"] = accounts;

                    // Every parsed account is saved against the central's database id, using its
                    // partition number.
                    int idCentral = CentralController.GetIdCentral(central.Uuid);
                    foreach (var acc in accounts)
                    {
                        ContaController.UpdateConta(idCentral, (uint)acc["particao"], (string)acc["conta"]);
                    }
                }

                return dataRetorno;

            }
            catch
            {
                return dataRetorno;
            }
        }

        public static JObject? GetCentralInfoModIp(Central central, byte[] data)
        {
            dynamic dataRetorno = new JObject();

            try
            {
                // Byte 12 identifies the IP module. Its model name is saved on the central and
                // appended to the product model in the reply.
                central.IdModIpCentral = data[12];
                central.CentralModIP = Model.GetModelModuloIp(central.IdModIpCentral);
                CentralController.UpdateIdModIpCentral(central);

                dataRetorno["cmd"] = "get_model";
                dataRetorno["origin"] = ((int)central.Origin);
                dataRetorno["model"] = Model.ProductParams[(int)central.ProductID!.Value].model_string + Model.GetModelModuloIp(central.IdModIpCentral);
                dataRetorno["comunicacao"] = "ip";
                dataRetorno["hw_version"] = data[7] + "." + data[8];
                dataRetorno["fw_version"] = data[9] + "." + data[10] + "." + data[11];
                // The timestamp here is read from offset 17, not 16 as in GetCentralInfo.
                dataRetorno["timestamp"] = Utils.ArrayToInt(data, 17);
                dataRetorno["mac_addr"] = data[30].ToString("X2");
                for (int i = 4; i >= 0; i--)
                {
                    dataRetorno["mac_addr"] += ":" + data[25 + i].ToString("X2");
                }

                if (data.Length >= 31)
                {
                    int iAccount = 1;
                    JArray accounts = new JArray();
                    string modName = dataRetorno["model"].ToString();
                    if (modName.ToUpper().Contains("CONTACT ID"))
                    {
                        // For Contact ID modules, accounts start at byte 33, at most two are
                        // taken, and zero accounts are kept. The condition i + 1 < data.Length
                        // keeps both bytes of each pair inside the frame.
                        for (int i = 33; i + 1 < data.Length; i += 2)
                        {
                            if (iAccount > 2) break;

                            dynamic acObj = new JObject();

                            acObj.particao = iAccount;

                            acObj.conta = data[i + 1].ToString("X2") + data[i].ToString("X2");

                            accounts.Add(acObj);
                            iAccount++;
                        }
                    }
                    else if (modName.ToUpper().Contains("DRALELIN"))
                    {
                        // For DRALELIN modules, the counters are reset and the raw frame is kept
                        // on the central. Up to four non-zero accounts are read from byte 31.
                        central.DRALELINNumParticoes = 0;
                        central.DRALELINNumPGM = 0;
                        central.DRALELINNumZonas = 0;
                        central.DRALELINNumElitrificador = 0;
                        central.DRALELINRespGetInfo = data;
                        for (int i = 31; i + 1 < data.Length; i += 2)
                        {
                            if (iAccount > 4) break;

                            string acc = data[i + 1].ToString("X2") + data[i].ToString("X2");
                            if (acc != "0000")
                            {
                                dynamic acObj = new JObject();
                                acObj.particao = iAccount;
                                acObj.conta = acc;
                                accounts.Add(acObj);
                                iAccount++;
                            }
                        }
                    }
                    else
                    {
                        for (int i = 31; i + 1 < data.Length; i += 2)
                        {
                            // Other modules take every byte pair from byte 31 onward, zeros
                            // included. The two-account limit applies only to Paradox MG.
                            if (iAccount > 2 && modName.ToUpper().Contains("PARADOX MG")) break;

                            dynamic acObj = new JObject();

                            acObj.particao = iAccount;

                            acObj.conta = data[i + 1].ToString("X2") + data[i].ToString("X2");

                            accounts.Add(acObj);
                            iAccount++;
                        }
                    }
                    dataRetorno["contas"] = accounts;
                }

                return dataRetorno;

            }
            catch
            {
                return dataRetorno;
            }
        }

        public static JObject? Process(Central central, byte[] data)
        {
            // Byte 1 selects the frame type: 1 is a central without an IP module, 2 is one with a
            // module. Any other value gives null.
            if (data[1] == 1)
            {
                return GetCentralInfo(central, data);
            }
            else if (data[1] == 2)
            {
                return GetCentralInfoModIp(central, data);
            }
            return null;
        }
    }
}
