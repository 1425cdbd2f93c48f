/*
 * Sends commands over the device connection. Each CheckBypass call sends at most one set_bypass
 * command, for the first zone whose low bit is set, and clears that zone's flag. Once no zone is
 * flagged, it starts the mount by requesting partition 1. SendJSON adds the password and the
 * central's Uuid to each message before it goes out.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Security.Claims;
using System.Security.Policy;
using System.Timers;
using WebReceiverCore;

namespace WebReceiverLegacy
{
    internal partial class CommandProcess
    {
        public void StartMount()
        {
            RequestPartition(1);
            cmdPart = 1;
        }

        public void SendJSON(dynamic json)
        {
            json.password = CommonLib.Settings.Settings.GetInstance().GetPassword();
            json.device = dralelinConnection.Central.Uuid;
            DRALELINProcessEvento.webReceiver.SendCommand(json);
        }

        public void CheckBypass()
        {
            dynamic json = new JObject();
            for (int i = 0; i < bypassZonas.Length; i++)
            {
                if ((bypassZonas[i] & 0x01) == 0x01)
                {
                    json.cmd = "set_bypass";
                    // Zones are numbered from 1, so index 0 is sent as zona 1.
                    json.zona = i + 1;
                    SendJSON(json);
                    // Clearing the flag lets the next call move on to the next flagged zone.
                    bypassZonas[i] = 0x00;
                    return;
                }
            }
            StartMount();
        }

        private void Print(string msg)
        {
            // The prefix is the MAC address as space-separated hex bytes, or the central's Uuid
            // when GetMacAddr returns null.
            Utils.PrintDebug((dralelinConnection.GetMacAddr() is null ? dralelinConnection.Central.Uuid : BitConverter.ToString(dralelinConnection.GetMacAddr()).Replace("-", " ")) + " -> " + msg);
        }
    }
}
