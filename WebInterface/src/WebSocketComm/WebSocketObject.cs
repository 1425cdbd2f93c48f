/*
 * Holds one WebSocket connection with its Guid id, an event-sending flag and a device-id filter.
 */
using System;
using System.Net.WebSockets;

namespace WebInterface.WebSocketComm
{
    public class WebSocketObject
    {
        public WebSocket WebSocket { get; set; }

        public Guid ConnectionId { get; set; }

        public bool SendEvent { get; set; }

        public int FilterDeviceId { get; set; }
    }
}
