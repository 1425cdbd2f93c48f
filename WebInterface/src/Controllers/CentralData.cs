/*
 * Builds display-ready CentralConnection entries for the web interface. GetList enriches every
 * stored panel from CentralController; GetFwList first keeps only the stored panels whose firmware
 * is below the version configured per model in a JSON file, then enriches them the same way.
 * Enrichment merges live state from WebInterface.ListCentrais by Uuid, applies the shared
 * listStartDisconnection flags and attaches accounts from ContaController. It then blanks Uuid and
 * ProductID on the returned objects.
 */
using CommonLib.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using WebReceiverCore;


namespace WebInterface.Controllers
{
    public class CentralData
    {
        /// <summary>
        /// Static and shared across calls; holds Uuids of panels flagged as starting disconnection,
        /// and null counts as no panel flagged.
        /// </summary>
        public static List<string> listStartDisconnection;
        /// <summary>
        /// Fills the given list in place through CentralController.GetList and returns that same
        /// list object.
        /// </summary>
        public static List<CentralConnection> GetList(List<CentralConnection> list)
        {
            CentralController.GetList(list);
            int count = list.Count;
            for (int i = 0; i < count; i++)
            {
                // Runs before Uuid is cleared below; -1 means the panel is not in the live list,
                // so its connection fields are left as loaded.
                int index = WebInterface.ListCentrais.FindIndex(c => c.Uuid == list[i].Central.Uuid);
                var centralUID = list[i].Central.Uuid;

                try
                {
                    // Must run before ProductID is set to null at the end of the loop.
                    list[i].Modelo = Model.ProductParams[(int)list[i].Central.ProductID].model_string +
                        Model.GetModelModuloIp(list[i].Central.IdModIpCentral);
                }
                catch (IndexOutOfRangeException e)
                {
                    // An out-of-range product only logs and leaves Modelo unset; the rest of the
                    // entry is still filled.
                    Utils.PrintError(e.Message);
                }

                // centralUID keeps the value for the disconnection check and later lookups.
                list[i].Central.Uuid = null;

                if (index >= 0)
                {
                    list[i].ConnectedAt = WebInterface.ListCentrais[index].ConnectedAt;
                    list[i].LastKeepAlive = WebInterface.ListCentrais[index].LastKeepAlive;
                    list[i].LastEvent = WebInterface.ListCentrais[index].LastEvent;
                    list[i].Connected = true;
                }


                if (listStartDisconnection != null)
                {
                    // Matches on centralUID because the entry's own Uuid is already null here.
                    list[i].StartDisconnection = (listStartDisconnection.FindIndex(r => r == centralUID) > -1) ? true : false;
                }else
                {
                    list[i].StartDisconnection = false;
                }
                list[i].Contas = new List<CentralConnection.ContasCentral>();
                // Each pair becomes one entry with its key as particao and its value as conta; two
                // pairs give two entries.
                var contas = ContaController.GetContas(list[i].IdCentral);
                foreach (var conta in contas)
                {
                    list[i].Contas.Add(new CentralConnection.ContasCentral
                    {
                        conta = conta.Value,
                        particao = conta.Key,
                        lastEvent = null
                    });
                }
                list[i].Central.ProductID = null;
            }
            return list;
        }

        /// <summary>
        /// Returns null when the firmware file cannot be read; otherwise appends to the given list,
        /// keeping its earlier contents.
        /// </summary>
        public static List<CentralConnection> GetFwList(List<CentralConnection> list)
        {
            List<CentralConnection> listSelec = new List<CentralConnection>();
            List<CentralConnection> centralList = new List<CentralConnection>();
            // A separate list is loaded so the caller's list only receives panels that pass every
            // filter below.
            CentralController.GetList(centralList);

            string json_str = Utils.ReadFwCentraisJsonStr();
            if (json_str == null)
            {
                return null;
            }
            JObject fwCentrais = JObject.Parse(json_str);
            for (int i = 0; i < fwCentrais["centrais"].Count(); i++)
            {
                var modelo = (string)fwCentrais["centrais"][i]["modelo"];
                var fwInt = Utils.ConvertFwVersionToInt((string)fwCentrais["centrais"][i]["fwVersion"]);
                var productId = Model.GetProductIdByModel(modelo);
                // The comparison is strict, so a panel already on the configured version is left
                // out. A model listed twice in the file adds each panel once.
                List<CentralConnection> selected = centralList.FindAll(c => c.Central.ProductID == productId && Utils.ConvertFwVersionToInt(c.Central.VersaoFW) < fwInt && !listSelec.Contains(c));
                listSelec.AddRange(selected);
            }

            
            int count = listSelec.Count;
            for (int i = 0; i < count; i++)
            {
                int index = WebInterface.ListCentrais.FindIndex(c => c.Uuid == listSelec[i].Central.Uuid);
                var centralUID = listSelec[i].Central.Uuid;

                try
                {
                    listSelec[i].Modelo = Model.ProductParams[(int)listSelec[i].Central.ProductID].model_string + 
                        Model.GetModelModuloIp(listSelec[i].Central.IdModIpCentral);
                }
                catch (IndexOutOfRangeException e)
                {
                    Utils.PrintError(e.Message);
                }

                listSelec[i].Central.Uuid = null;

                if (index >= 0)
                {
                    listSelec[i].ConnectedAt = WebInterface.ListCentrais[index].ConnectedAt;
                    listSelec[i].LastKeepAlive = WebInterface.ListCentrais[index].LastKeepAlive;
                    listSelec[i].LastEvent = WebInterface.ListCentrais[index].LastEvent;
                    listSelec[i].Connected = true;
                }

                if (listStartDisconnection != null)
                {
                    listSelec[i].StartDisconnection = (listStartDisconnection.FindIndex(r => r == centralUID) > -1) ? true : false;
                }
                else
                {
                    listSelec[i].StartDisconnection = false;
                }

                listSelec[i].Contas = new List<CentralConnection.ContasCentral>();
                var contas = ContaController.GetContas(listSelec[i].IdCentral);
                foreach (var conta in contas)
                {
                    listSelec[i].Contas.Add(new CentralConnection.ContasCentral
                    {
                        conta = conta.Value,
                        particao = conta.Key,
                        lastEvent = null
                    });
                }
                listSelec[i].Central.ProductID = null;

                // Only panels found in the live list get Connections, one string per origin
                // returned by Central.GetCentral for the saved Uuid.
                if (index >= 0)
                {
                    JArray origins = new JArray();
                    var listCentral = Central.GetCentral(centralUID);
                    listCentral.ForEach((item) =>
                    {
                        origins.Add(item.GetOrigin());
                    });
                    listSelec[i].Connections = new string[origins.Count()];
                    for (int j = 0; j < origins.Count(); j++)
                    {
                        listSelec[i].Connections[j] = (string)origins[j];
                    }
                }

                // Panels that are not connected or are flagged for disconnection are left out,
                // even though their firmware is outdated.
                if (listSelec[i].Connected && listSelec[i].StartDisconnection == false)
                {
                    list.Add(listSelec[i]);
                }
            }
            return list;
        }
    }
}
