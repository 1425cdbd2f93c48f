using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CommonLib.Models;
using Fleck;
using Lorrevio.CommonLib;

namespace WebReceiverCore
{
    /// <summary>
    /// Uma conexão (socket) de central. Uma central pode ter várias ao mesmo tempo, uma por Origin.
    /// </summary>
    public class Central : CentralObject
    {
        public static readonly object centralLock = new object();
        private static readonly List<Central> listCentral = new List<Central>();

        // Chave do CMAC do pacote de login (antes de conhecer a central)
        private static readonly byte[] CMAC_KEY_PADRAO = new byte[16];

        private byte[] cryptoKey = new byte[16];
        private byte[] cmacKey = new byte[16];
        private int packetSent;

        public IWebSocketConnection Connection { get; private set; }
        public string CentralModIP { get; set; }
        public string Password { get; set; }
        public DateTime? ConnectedAt { get; set; }
        public DateTime? LastKeepAlive { get; set; }
        public DateTime? LastEvent { get; set; }
        public int LastEventCounter { get; set; } = -1;
        public int LastCmdMask { get; set; }
        public bool MonitRespSet { get; set; }
        public byte[] RadSystemDisplayMsg { get; set; }

        // Módulo IP Paradox
        public byte ParadoxCmd { get; set; } = 0xFF;
        public byte ParadoxCmdParam0 { get; set; } = 0xFF;
        public bool CmdLoginActive { get; set; }
        public bool CmdLoginInProcess { get; set; }
        public DateTime UltimoLogin { get; set; }
        public int ParadoxGetPartitionInProcess { get; set; } = -1;
        public int ParadoxCmdBypassInProcess { get; set; } = -1;
        public bool ParadoxCmdInProcess { get; set; }
        public bool[] ParadoxMascZonesOpen { get; set; } = new bool[32];
        public bool[] ParadoxMascZonesBypass { get; set; } = new bool[32];
        public bool[] ParadoxMascZonesDisp { get; set; } = new bool[32];
        public bool[] ParadoxMascPGMs { get; set; }

        // Módulo IP DRALELIN
        public byte DRALELINNumParticoes { get; set; }
        public byte DRALELINNumPGM { get; set; }
        public byte DRALELINNumZonas { get; set; }
        public byte DRALELINNumElitrificador { get; set; }
        public int DRALELINGetPartitionInProcess { get; set; } = -1;
        public bool[] DRALELINMascZonesOpen { get; set; }
        public bool[] DRALELINMascZonesDisp { get; set; }
        public byte[] DRALELINRespGetInfo { get; set; }
        public int DRALELIN_Tipo_Cmd_Set { get; set; }
        public int DRALELIN_Tipo_SubCmd_Set { get; set; }
        public int DRALELIN_Id_Cmd_Set { get; set; }
        public bool InicialGetModel { get; set; }

        public Central(IWebSocketConnection connection)
        {
            Connection = connection;
        }

        #region Lista de centrais conectadas
        public static List<Central> GetListInstance()
        {
            return listCentral;
        }

        public static List<Central> GetCentral(string uuid)
        {
            lock (centralLock)
            {
                return listCentral.FindAll(c => c.Uuid == uuid);
            }
        }

        public static Central GetCentralByOrigin(string u, CentralConn originalConn)
        {
            lock (centralLock)
            {
                return listCentral.Find(c => c.Uuid == u && c.Origin == originalConn);
            }
        }

        public static Central GetCentralByOrigin_1_2(string u, CentralConn originalConn, CentralConn bestConn)
        {
            return GetCentralByOrigin(u, bestConn) ?? GetCentralByOrigin(u, originalConn);
        }

        public static int GetUniqueCountConnected()
        {
            lock (centralLock)
            {
                return listCentral.GroupBy(c => c.Uuid).Count();
            }
        }

        internal static void Add(Central central)
        {
            lock (centralLock)
            {
                listCentral.Add(central);
            }
        }

        internal static bool Remove(Central central)
        {
            lock (centralLock)
            {
                return listCentral.Remove(central);
            }
        }

        /// <summary>
        /// Fecha a conexão anterior da mesma central com a mesma origem (sai da lista sem CloseCallback).
        /// </summary>
        public void RemoveDuplicatedConnection()
        {
            List<Central> antigas;
            lock (centralLock)
            {
                antigas = listCentral.FindAll(c => c != this && c.Uuid == Uuid && c.Origin == Origin);
                listCentral.RemoveAll(c => antigas.Contains(c));
            }
            foreach (var c in antigas)
            {
                c.Disconnect("Duplicated connection");
            }
        }
        #endregion

        public bool Send(byte[] data)
        {
            try
            {
                return Connection.Send(data).Wait(5000);
            }
            catch (Exception ex)
            {
                Utils.PrintError((MacAddr ?? Uuid) + " Send(): " + ex.Message);
                return false;
            }
        }

        public void Disconnect(string reason)
        {
            Utils.PrintDebug((MacAddr ?? Uuid) + " Disconnect: " + reason);
            Connection.Close();
        }

        #region Contador de pacotes
        public void ResetPacketCounter()
        {
            packetSent = 0;
        }

        public int GetPacketSent()
        {
            return packetSent;
        }

        public void IncrPacketSent()
        {
            packetSent++;
        }
        #endregion

        #region Criptografia (AES-128 e AES-CMAC)
        public void ResetCmacKey()
        {
            cmacKey = (byte[])CMAC_KEY_PADRAO.Clone();
        }

        public void ResetCriptoKey(byte[] key)
        {
            SetCryptoKey(key);
        }

        public void SetCryptoKey(byte[] key)
        {
            cryptoKey = (byte[])key.Clone();
        }

        public byte[] Decrypt(byte[] src, int offset, int count)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = cryptoKey;
                return aes.DecryptEcb(new ReadOnlySpan<byte>(src, offset, count), PaddingMode.None);
            }
        }

        /// <summary>
        /// Os últimos 16 bytes do pacote são o AES-CMAC (RFC 4493) dos bytes anteriores.
        /// </summary>
        public bool CheckCMAC(byte[] packet)
        {
            var mac = ComputeCMAC(cmacKey, packet, packet.Length - 16);
            return CryptographicOperations.FixedTimeEquals(mac, new ReadOnlySpan<byte>(packet, packet.Length - 16, 16));
        }

        private static byte[] ComputeCMAC(byte[] key, byte[] data, int length)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] L = aes.EncryptEcb(new byte[16], PaddingMode.None);
                byte[] k1 = ShiftXor(L);
                byte[] k2 = ShiftXor(k1);
                int n = Math.Max(1, (length + 15) / 16);
                bool completo = length > 0 && length % 16 == 0;
                byte[] x = new byte[16];
                for (int i = 0; i < n; i++)
                {
                    byte[] bloco = new byte[16];
                    int tam = Math.Min(16, length - i * 16);
                    Array.Copy(data, i * 16, bloco, 0, tam);
                    if (i == n - 1)
                    {
                        if (!completo)
                            bloco[tam] = 0x80;
                        var k = completo ? k1 : k2;
                        for (int j = 0; j < 16; j++)
                            bloco[j] ^= k[j];
                    }
                    for (int j = 0; j < 16; j++)
                        x[j] ^= bloco[j];
                    x = aes.EncryptEcb(x, PaddingMode.None);
                }
                return x;
            }
        }

        private static byte[] ShiftXor(byte[] b)
        {
            var r = new byte[16];
            for (int i = 0; i < 16; i++)
                r[i] = (byte)((b[i] << 1) | (i < 15 ? b[i + 1] >> 7 : 0));
            if ((b[0] & 0x80) != 0)
                r[15] ^= 0x87;
            return r;
        }
        #endregion
    }
}
