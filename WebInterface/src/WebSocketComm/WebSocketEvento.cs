/*
 * Turns an event into a JSON message with cmd "event", joining fields of the central found by the
 * event's Uuid with the event's own fields, and hands it to the shared WebSocket connection for
 * the web page. Any exception while building or sending is printed and swallowed, so callers never
 * see it.
 */
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;

namespace WebInterface.WebSocketComm
{
    public class WebSocketEvento
    {
        public static void Send(Evento evento)
        {
            try
            {
                var central = CentralController.GetCentral(evento.Uuid);

                // Declared dynamic so each assignment below adds a JSON property with that exact
                // name.
                dynamic mensagem = new JObject();

                mensagem.cmd = "event";
                mensagem.idCentral = central.IdCentral;
                mensagem.apelido = central.Central.Apelido;
                mensagem.macAddr = central.Central.MacAddr;
                mensagem.timestamp = evento.Timestamp;
                mensagem.idEvento = evento.IdEvento;
                mensagem.conta = evento.Conta;
                mensagem.evento = evento.Event;
                mensagem.particao = evento.Particao;
                mensagem.zona = evento.Zona;

                WebSocketConnection.GetInstance().SendToWebPage(mensagem);
            }
            catch (Exception e)
            {
                Utils.PrintError("WebSocketEvento.Send(): " + e.Message);
            }
        }
    }
}
