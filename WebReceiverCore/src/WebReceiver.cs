using System;
using CommonLib.Crypto;
using CommonLib.Interfaces;
using CommonLib.Models;
using CommonLib.Settings;
using Fleck;
using Lorrevio.CommonLib;

namespace WebReceiverCore
{
    /// <summary>
    /// Servidor WebSocket das centrais: a primeira mensagem binária de cada socket é o login, as
    /// seguintes são pacotes (PacketProcess).
    /// </summary>
    public class WebReceiver
    {
        public delegate void CommandCallback(dynamic json);

        private static WebReceiver instance;

        // Chave da senha de comunicação padrão ("123456")
        private static readonly byte[] DEFAULT_PASSWORD = Hash.KeyPwCom("123456");

        private readonly WebSocketServer server;
        private byte[] password;
        private bool passwordDefault;

        public WebReceiver(int port, byte[] password)
        {
            this.password = password;
            instance = this;

            server = new WebSocketServer("ws://" + Settings.GetInstance().ListenAddress + ":" + port);
            server.Start(socket =>
            {
                var central = new Central(socket);
                var logado = false;

                socket.OnBinary = data =>
                {
                    if (logado)
                    {
                        central.LastKeepAlive = DateTime.Now;
                        PacketProcess.Process(central, data);
                        return;
                    }

                    if (Login(central, data))
                    {
                        logado = true;
                        central.ConnectedAt = DateTime.Now;
                        central.LastKeepAlive = central.ConnectedAt;
                        Central.Add(central);
                        try
                        {
                            IProcessConnection.GetInstance()?.ConnectionCallback(central, socket.ConnectionInfo.Id);
                        }
                        catch (Exception ex)
                        {
                            Utils.PrintError("ConnectionCallback(): " + ex.Message);
                        }
                    }
                    else
                    {
                        central.Disconnect("Login refused - Client IP: " + socket.ConnectionInfo.ClientIpAddress);
                    }
                };

                socket.OnClose = () =>
                {
                    // Conexões duplicadas já saíram da lista (RemoveDuplicatedConnection)
                    if (Central.Remove(central))
                    {
                        try
                        {
                            IProcessConnection.GetInstance()?.CloseCallback(central, socket.ConnectionInfo.Id);
                        }
                        catch (Exception ex)
                        {
                            Utils.PrintError("CloseCallback(): " + ex.Message);
                        }
                    }
                };
            });

            Utils.PrintDebug("WebReceiver - centrais na porta " + port);
        }

        public static WebReceiver GetInstance()
        {
            return instance;
        }

        private bool Login(Central central, byte[] data)
        {
            try
            {
                if (Auth.CheckLogin(central, data, password))
                    return true;
                // Permitir centrais sem senha de comunicação (senha padrão)
                return passwordDefault && Auth.CheckLogin(central, data, DEFAULT_PASSWORD);
            }
            catch (Exception ex)
            {
                Utils.PrintError("Login(): " + ex.Message);
                return false;
            }
        }

        public void UpdatePassword(byte[] password)
        {
            this.password = password;
        }

        public void UpdateDefaultPassword(bool passwordDefault)
        {
            this.passwordDefault = passwordDefault;
        }

        public void SendCommand(dynamic json)
        {
            JsonProcess.Process(json);
        }

        public bool SendEventAck(CentralObject central, int eventCounter)
        {
            return EventPacket.SendEventAck(central as Central, eventCounter);
        }

        public bool SendEventAck(Evento evt, int eventCounter)
        {
            return EventPacket.SendEventAck(Central.GetCentralByOrigin(evt.Uuid, evt.Origin), eventCounter);
        }
    }
}
