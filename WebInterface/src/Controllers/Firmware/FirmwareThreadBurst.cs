/*
 * Streams a firmware image to a device in 128-byte chunks, sending one chunk per acknowledgement.
 * The constructor waits until the process thread count is low enough, then adds the instance to a
 * shared static list and starts a thread running Run. Run sends an fw_upload packet, waits up to
 * 30 seconds for the static Ack(centralId) to signal it, and sends fw_commit after the last chunk.
 * The chunk offset comes from packetCounter, which only Ack advances, so each send must be
 * acknowledged before the next.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WebInterface.WebSocketComm;
using WebReceiverCore;

namespace WebInterface.Controllers.Firmware
{
    public class FirmwareThreadBurst
    {
        public const int FW_PACKET_SIZE = 128;

        private int packetCounter;
        private int remaining;
        private readonly int centralId;
        private readonly string uuid;
        private readonly int banks;
        private readonly byte[] file;
        private readonly WebSocketObject ws;
        private System.Threading.ManualResetEvent lockUpdate;
        /// <summary>
        /// Shared by every upload in the process; Run and the static Ack lock on it, and GetList
        /// hands out this same instance.
        /// </summary>
        private static readonly List<FirmwareThreadBurst> list = new List<FirmwareThreadBurst>();
        private const int NUM_MAX_THREADS = 900;
        private const int NUM_THREADS_SIMULTANEAS = 10;

        private int numberOfThreads;

        private int numOfThreadsAtu;

        public FirmwareThreadBurst(byte[] file, int centralId, string uuid, WebSocketObject ws, int numThreadAtu, int numOfThreadsIni)
        {
            numOfThreadsAtu = numThreadAtu;

            // Staggers uploads: the caller-supplied index numThreadAtu gives a delay of that many
            // seconds before the thread count is first checked.
            System.Threading.Thread.Sleep(numThreadAtu * 1000);

            // Deadline in minutes since 1970, 120 minutes (two hours) from now, checked against
            // the same measure on each wait pass.
            Int64 dataInicioFim = Convert.ToInt64(DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes) + (60 * 2);

            numberOfThreads = Process.GetCurrentProcess().Threads.Count;

            // Wait while the process has more than 10 threads above numOfThreadsIni, or more than
            // 900 in total. On timeout the constructor reports fw_update_error to the page and
            // returns before the upload is listed or started.
            while (numberOfThreads > numOfThreadsIni + NUM_THREADS_SIMULTANEAS || numberOfThreads > NUM_MAX_THREADS)
            {
                // Each wait pass sleeps ten times the initial stagger, so with index 3 the count
                // is rechecked every 30 seconds.
                System.Threading.Thread.Sleep(numThreadAtu * 10000);

                numberOfThreads = Process.GetCurrentProcess().Threads.Count;

                if (Convert.ToInt64(DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalMinutes) > dataInicioFim)
                {
                    dynamic errorMsg = new JObject();
                    errorMsg.cmd = "fw_update_error";
                    errorMsg.disp_id = centralId;
                    SendReportToWebPageListIni(ws, errorMsg);
                    return;
                }
            }

            this.file = file;
            this.centralId = centralId;
            this.uuid = uuid;
            this.ws = ws;
            this.packetCounter = 0;
            this.remaining = file.Length;
            // Two banks per started group of 32 packets; a 10000-byte file is 78.125 packets, 2.44
            // groups, rounded up to 3, giving 6.
            this.banks = (int)(2 * Math.Ceiling(file.Length / (double)FW_PACKET_SIZE / 32));

            // The wait event exists before the upload is listed, so an early Ack finds it.
            lockUpdate = new System.Threading.ManualResetEvent(false);
            lock (list)
                list.Add(this);

            System.Threading.Thread thread = new System.Threading.Thread(Run);
            thread.Start();
        }


        public void SendReportToWebPage(dynamic msg)
        {
            try
            {
                msg.disp_id = this.centralId;
                WebSocketConnection.SendToWebPage(ws, msg);
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
            }
        }

        /// <summary>
        /// Sends msg unchanged, without adding disp_id, because the constructor's timeout path
        /// calls it before centralId is stored.
        /// </summary>
        public static void SendReportToWebPageListIni(WebSocketObject ws, dynamic msg)
        {
            try
            {
                WebSocketConnection.SendToWebPage(ws, msg);
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
            }
        }

        public void Run()
        {
            dynamic current = new JObject();

            while (remaining > 0)
            {
                // Reset comes before the send so an acknowledgement arriving right after
                // SendCommand is not cleared.
                lockUpdate.Reset();

                dynamic packet = MountPacket();
                WebReceiver.GetInstance().SendCommand(packet);

                // Reports on packets 0, 25, 50 and so on. With a 1000-byte file and 512 bytes
                // sent, integer division gives 51 percent.
                if (packetCounter % 25 == 0)
                {
                    current.cmd = "fw_progress_burst";
                    current.percent = (100 * (file.Length - remaining)) / file.Length;
                    current.numOfThreadsAtu = numOfThreadsAtu;
                    SendReportToWebPage(current);
                }

                // On timeout the loop stops with remaining above zero, so no commit is sent.
                if (!lockUpdate.WaitOne(30 * 1000))
                {
                    dynamic msg = new JObject();

                    msg.cmd = "fw_update_error";

                    SendReportToWebPage(msg);
                    break;
                }

                // Subtracts the size actually sent, so the last short chunk brings remaining to
                // exactly zero. An empty file skips the loop and commits at once.
                remaining -= (int)packet.size;
            }

            if (remaining == 0)
            {
                current.cmd = "fw_progress_burst";
                current.percent = 100;
                current.numOfThreadsAtu = numOfThreadsAtu;
                SendReportToWebPage(current);

                this.SendCommit();
            }

            // Removed whether or not the upload finished, so later acknowledgements for this
            // central are no longer delivered here and the event can be released.
            lock (list)
                list.Remove(this);
            lockUpdate.Dispose();
        }

        /// <summary>
        /// Advancing packetCounter here moves MountPacket to the next 128-byte offset; an
        /// unexpected extra Ack would skip a chunk.
        /// </summary>
        public void Ack()
        {
            this.packetCounter++;
            lockUpdate.Set();
        }

        public static List<FirmwareThreadBurst> GetList()
        {
            return list;
        }

        /// <summary>
        /// Signals every listed upload for this central, so two uploads with the same centralId
        /// would both advance on one acknowledgement.
        /// </summary>
        public static void Ack(int centralId)
        {
            if (list == null)
            {
                return;
            }

            lock (list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].centralId == centralId)
                    {
                        list[i].Ack();
                    }
                }
            }
        }

        private void SendCommit()
        {
            dynamic packet = new JObject();

            packet.cmd = "fw_commit";
            packet.device = uuid;

            WebReceiver.GetInstance().SendCommand(packet);
        }

        private JObject MountPacket()
        {
            int pos = FirmwareThreadBurst.FW_PACKET_SIZE * packetCounter;
            // The size is 128 or whatever is left; for 1000 bytes, packet 7 starts at 896 and
            // carries 104 bytes.
            int size = (file.Length - pos >= FirmwareThreadBurst.FW_PACKET_SIZE) ? FirmwareThreadBurst.FW_PACKET_SIZE : (file.Length - pos);

            dynamic packet = new JObject();
            packet.cmd = "fw_upload";
            packet.device = uuid;
            packet.payload = Convert.ToBase64String(file, pos, size);
            packet.packetNumber = packetCounter;
            packet.size = size;

            // The bank count goes only in the first packet.
            if (pos == 0)
            {
                packet.banks = banks;
            }

            packet.disp_id = centralId;
            return packet;
        }
    }
}
