/*
 * Decodes an event packet from a central into an Evento and either publishes it through
 * PacketProcess.EventCallback or answers it with an ACK. ProcessEvent picks a byte layout by
 * data[1] and stamps central.LastEvent. When CoreUtils.ModRunnerWebReceiver is 1, it filters
 * repeats using central.LastEventCounter and the database. SendEventAck builds the ACK payload and
 * sends it through PacketProcess.CreatePacketToSend and central.Send.
 */
using Lorrevio.CommonLib;
using System;

namespace WebReceiverCore
{
    internal class EventPacket
    {
        // Processa um evento enviado pela central
        public static void ProcessEvent(Central central, byte[] data)
        {
            // Any exception, including an index past the end of a short packet, is only logged and
            // never reaches the caller.
            try
            {
                var novoEvento = new Evento
                {
                    Origin = central.Origin
                };
                IEvento evento = novoEvento;
                evento.Uuid = central.Uuid;

                uint conta;
                uint codigo_evento;
                // Layout 0 has a timestamp at offset 13 and the counter at 17. Layout 2 has no
                // timestamp (set to -1) and the counter at 13. Any other value drops the packet
                // with no ACK.
                if (data[1] == 0)
                {
                    // The account is little-endian in bytes 7–8: 0x34 then 0x12 gives 0x1234,
                    // written later as "1234".
                    conta = (uint)(256 * data[8] + data[7]);
                    // The code is 10 bits: data[9] bits 1–7 plus data[10] bits 0–2 shifted up by
                    // 7. Bit 0 of data[9] picks 'R' or 'E'. For example, data[9]=0x0B and
                    // data[10]=0 give "R005"; codes above 999 print four digits.
                    codigo_evento = ((uint)data[9] >> 1) + (uint)((data[10] & 7) << 7);
                    evento.Event = $"{((data[9] & 1) == 1 ? 'R' : 'E')}{codigo_evento:D3}";
                    // Partition is data[10] bits 3–7 plus data[11] bits 0–1, range 0–127. Zone is
                    // data[11] bits 2–7 plus data[12] bits 0–3, range 0–1023.
                    evento.Particao = ((uint)data[10] >> 3) + ((data[11] & 3u) << 5);
                    evento.Zona = ((uint)data[11] >> 2) + ((data[12] & 15u) << 6);
                    evento.Timestamp = Utils.ArrayToInt(data, 13);
                    evento.EventCounter = Utils.ArrayToInt(data, 17);
                }
                else if (data[1] == 2)
                {
                    conta = (uint)((data[8] * 256) + data[7]);
                    codigo_evento = ((uint)data[9] >> 1) + (uint)((data[10] & 7) << 7);
                    evento.Event = $"{((data[9] & 1) == 1 ? 'R' : 'E')}{codigo_evento:D3}";
                    evento.Particao = ((uint)data[10] >> 3) + ((data[11] & 3u) << 5);
                    evento.Zona = ((uint)data[11] >> 2) + ((data[12] & 15u) << 6);
                    evento.Timestamp = -1;
                    evento.EventCounter = Utils.ArrayToInt(data, 13);
                }
                else
                {
                    return;
                }

                evento.Conta = $"{conta:X4}";

                central.LastEvent = DateTime.Now;

                if (CoreUtils.ModRunnerWebReceiver == 1)
                {
                    // Fixa o EventCounter do banco, a partir do primeiro evento recebido
                    if (central.LastEventCounter == -1 && Lorrevio.Database.EventController.VerifyEventCounterCentral(Lorrevio.Database.CentralController.GetIdCentral(evento.Uuid), evento.EventCounter))
                        central.LastEventCounter = evento.EventCounter;

                    // A first event whose counter is already stored becomes the baseline, so it
                    // falls into the else branch, which only re-sends the ACK. A larger counter
                    // found in the database is acknowledged and becomes the new baseline without
                    // being published.
                    if (evento.EventCounter > central.LastEventCounter)
                    {
                        //Verifica se o Evento já existe antes de publicar
                        if (Lorrevio.Database.EventController.VerifyEventCounterCentral(Lorrevio.Database.CentralController.GetIdCentral(central.Uuid), evento.EventCounter))
                        {
                            SendEventAck(central, evento.EventCounter);
                            Utils.PrintError(
                                "EventoCounter já existe - Reenvia o ACK de evento para a central-módulo-IP: " +
                                evento.EventCounter + " - CodEv: " + evento.Event);
                            central.LastEventCounter = evento.EventCounter;
                            return;
                        }

                        PacketProcess.EventCallback.Invoke(novoEvento);
                    }
                    else
                    {
                        Utils.PrintError(
                            "Reenvia o ACK de evento para a central-módulo-IP: " + evento.EventCounter + " - CodEv: " +
                            evento.Event);
                        SendEventAck(central, evento.EventCounter);
                    }
                }
                else
                {
                    Utils.PrintError(
                           "Evento WebReceiver no modo DRALELIN: " + evento.EventCounter + " - CodEv: " +
                           evento.Event);
                    // This mode publishes every decoded event, with no counter or database check
                    // and no ACK sent here.
                    PacketProcess.EventCallback.Invoke(novoEvento);
                }
            }
            catch
            {
                Utils.PrintError("ProcessEvent() - Falha ao processar envento");
            }
        }

        // Envia ack para módulo-IP
        public static bool SendEventAck(Central central, int eventCounter)
        {
            // The payload is a leading 0x00, then the counter in little-endian order: 0x01020304
            // gives 00 04 03 02 01.
            var data = new byte[5];
            data[0] = 0x00;
            data[1] = (byte)(eventCounter & 0xFF);
            data[2] = (byte)((eventCounter >> 8) & 0xFF);
            data[3] = (byte)((eventCounter >> 16) & 0xFF);
            data[4] = (byte)((eventCounter >> 24) & 0xFF);

            // Returns false when central is null or CreatePacketToSend gives null; otherwise
            // returns the result of central.Send.
            if (central == null) return false;

            var processedData = PacketProcess.CreatePacketToSend(central, 3, 3, data);

            return processedData != null && central.Send(processedData);
        }
    }
}
