/*
 * Uploads a firmware image to one device in 128-byte packets, sending each packet only after the
 * previous one is acknowledged. The constructor registers the instance in a shared static list and
 * starts a thread running Run. The static Ack(centralId) finds matching instances and signals
 * their wait event, which also advances packetCounter and so the file offset used by MountPacket.
 * Progress and timeout errors go to the web page over the WebSocket, and a commit command follows
 * the last packet.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using WebInterface.WebSocketComm;
using WebReceiverCore;

namespace WebInterface.Controllers.Firmware
{
    public class FirmwareThread
    {
        public const int FW_PACKET_SIZE         = 128;

        private static readonly List<FirmwareThread> list = new List<FirmwareThread>();

        private int packetCounter;
        private int remaining;
        private readonly int centralId;
        private readonly string uuid;
        private readonly int banks;
        private readonly byte[] file;
        private readonly WebSocketObject ws;

        private System.Threading.ManualResetEvent lockUpdate;
        
        public FirmwareThread(byte[] file,int centralId, string uuid,WebSocketObject ws)
        {
            this.file = file;
            this.centralId = centralId;
            this.uuid = uuid;
            this.ws = ws;
            packetCounter = 0;
            remaining = file.Length;
            // Two banks per started 4096-byte block: a 5000-byte file gives ceil(1.22) = 2 blocks,
            // so 4 banks.
            banks = (int)(2*Math.Ceiling(file.Length/4096.0));
            // The wait event exists before the upload is registered, so an Ack(centralId) that
            // reaches it early finds the event.
            lockUpdate  = new System.Threading.ManualResetEvent(false);
            lock (list)
                list.Add(this);
            System.Threading.Thread t = new System.Threading.Thread(Run);
            t.Start();

        }

        public void SendReportToWebPage(dynamic msg)
        {
            try
            {
                msg.disp_id = centralId;
                WebSocketConnection.SendToWebPage(ws, msg);
            }
            catch(Exception e)
            {
                Utils.PrintError(e.Message);
            }
        }

        public void Run()
        {
            dynamic msg = new JObject();
            while (remaining > 0)
            {
                // Cleared before sending, so only an Ack arriving after this packet goes out
                // releases the wait below.
                lockUpdate.Reset();
                dynamic pkt = MountPacket();
                WebReceiver.GetInstance().SendCommand(pkt);
                // packetCounter counts acknowledged packets, so a report goes out before the first
                // packet and every 25 after. With a 10000-byte file, after 25 acks remaining is
                // 6800, giving 100*3200/10000 = 32 percent.
                if (packetCounter % 25 == 0)
                {
                    msg.cmd = "fw_progress";
                    msg.percent = (100 * (file.Length - remaining) / file.Length);
                    SendReportToWebPage(msg);
                }
                // After 30 seconds without an Ack the loop ends with remaining above zero, so no
                // commit is sent.
                if (!lockUpdate.WaitOne(30 * 1000))
                {
                    dynamic errorMsg = new JObject();
                    errorMsg.cmd = "fw_update_error";
                    SendReportToWebPage(errorMsg);
                    break;
                }
                remaining -= (int)pkt.size;
            }

            if(remaining == 0)
            {
                msg.cmd = "fw_progress";
                msg.percent = 100;
                SendReportToWebPage(msg);
                SendCommit();
            }
            // Removed on success and on timeout alike; no Ack reaches the event after that.
            lock (list)
                list.Remove(this);
            lockUpdate.Dispose();
        }

        public void Ack()
        {
            // The counter moves before the event is set, so the woken Run loop builds the next
            // packet from the new offset.
            packetCounter++;
            lockUpdate.Set();
        }

        public static List<FirmwareThread> GetList()
        {
            // Returns the shared list itself, which Ack and Run guard with lock(list).
            return list;
        }

        public static void Ack(int centralId)
        {
            if (list == null)
            {
                return;
            }
            lock (list)
            {
                for(int i = 0;i < list.Count;i++)
                {
                    // Every registered upload with this centralId is acknowledged, not just the
                    // first.
                    if(list[i].centralId == centralId)
                    {
                        list[i].Ack();
                    }
                }
            }
        }

        private void SendCommit()
        {
            dynamic msg = new JObject();
            msg.cmd    = "fw_commit";
            msg.device = uuid;
            WebReceiver.GetInstance().SendCommand(msg);
        }

        private JObject MountPacket()
        {
            int ptr = FW_PACKET_SIZE * packetCounter;
            // Only the last packet is short: for a 300-byte file, packet 2 starts at 256 and
            // carries 44 bytes.
            int size = (file.Length - ptr) >= FW_PACKET_SIZE ? FW_PACKET_SIZE : (file.Length - ptr);

            dynamic msg    = new JObject();
            msg.cmd        = "fw_upload";
            msg.device     = uuid;
            msg.payload    = Convert.ToBase64String(file, ptr, size);
            msg.packetNumber     = packetCounter;
            msg.size       = size;
            // The bank count travels only with the first packet.
            if (ptr == 0)
            {
                msg.banks      = banks;
            }
            msg.disp_id    = centralId;
            return msg;
        }
    }
}
