using System;
using Lorrevio.CommonLib;

namespace WebReceiverCore
{
    public static class CoreUtils
    {
        /// <summary>
        /// 1 = WebReceiverService (3.X), 2 = WebReceiverLegacy DRALELIN (2.X).
        /// </summary>
        public static int ModRunnerWebReceiver { get; set; }

        // Tamanho do frame Paradox (37 bytes, o último é o checksum)
        private const int TAM_FRAME_PARADOX = 37;

        /// <summary>
        /// Monta o cabeçalho: [0] cmd, [1] sub, [2] tamanho do payload, [3..6] número do pacote enviado
        /// (little-endian). O payload vai a partir do byte 7.
        /// </summary>
        public static byte[] CmdCabecalhoLorrevio(int cmd, int sub, int len, Central central)
        {
            var msg = new byte[7 + len];
            msg[0] = (byte)cmd;
            msg[1] = (byte)sub;
            msg[2] = (byte)len;

            // Coloca o número de pacote enviado
            var packetSent = central.GetPacketSent();
            msg[3] = (byte)(packetSent & 0xff);
            msg[4] = (byte)((packetSent >> 8) & 0xff);
            msg[5] = (byte)((packetSent >> 16) & 0xff);
            msg[6] = (byte)((packetSent >> 24) & 0xff);
            central.IncrPacketSent();

            return msg;
        }

        /// <summary>
        /// Cabeçalho do Payload Mod IP (cmd 0x05) com espaço para um frame Paradox de 37 bytes.
        /// </summary>
        public static byte[] CmdCabecalhoModIp(Central central)
        {
            return CmdCabecalhoLorrevio(0x05, 0x00, TAM_FRAME_PARADOX, central);
        }

        /// <summary>
        /// Checksum Paradox: soma dos 36 primeiros bytes do frame no byte 36.
        /// </summary>
        public static byte[] CalcChecksumParadox(byte[] frame)
        {
            frame[TAM_FRAME_PARADOX - 1] = SomaParadox(frame, 0);
            return frame;
        }

        /// <summary>
        /// Checksum Paradox de um pacote inteiro (frame a partir do byte 7).
        /// </summary>
        public static byte[] CalcChecksumParadoxResposta(byte[] data)
        {
            data[7 + TAM_FRAME_PARADOX - 1] = SomaParadox(data, 7);
            return data;
        }

        public static bool VerifyChecksumParadox(byte[] data)
        {
            return data.Length >= 7 + TAM_FRAME_PARADOX && data[7 + TAM_FRAME_PARADOX - 1] == SomaParadox(data, 7);
        }

        private static byte SomaParadox(byte[] data, int offset)
        {
            int soma = 0;
            for (int i = 0; i < TAM_FRAME_PARADOX - 1; i++)
                soma += data[offset + i];
            return (byte)soma;
        }

        /// <summary>
        /// Frame DRALELIN a partir do byte 7: [len, cmd, ...], a soma dos len bytes fica no byte len.
        /// </summary>
        public static bool VerifyCheckSumDRALELIN(byte[] data)
        {
            int len = data[7];
            if (data.Length <= 7 + len)
                return false;
            int soma = 0;
            for (int i = 0; i < len; i++)
                soma += data[7 + i];
            return (byte)soma == data[7 + len];
        }

        /// <summary>
        /// Byte idx (1..3) da senha em hexa, ex. "1234FF": 1 -> 0x12, 2 -> 0x34, 3 -> 0xFF.
        /// </summary>
        public static byte RetornaByteSenha(int idx, string senha, string modulo)
        {
            var bytes = Utils.HexToByteArray(senha);
            return bytes[idx - 1];
        }

        public static bool LoginAtivoParadox(Central central)
        {
            return central.CmdLoginActive && !central.CmdLoginInProcess;
        }

        /// <summary>
        /// Inicia o login no módulo Paradox (start communication 0x5F); a resposta segue em
        /// PayloadModIpParadox (cmdLoginParadox2 e depois 0x10 = login com sucesso).
        /// </summary>
        public static void LoginParadox(Central central)
        {
            var frame = new byte[TAM_FRAME_PARADOX];
            frame[0] = 0x5F;
            frame[1] = 0x20;
            frame = CalcChecksumParadox(frame);

            var msg = CmdCabecalhoModIp(central);
            Array.Copy(frame, 0, msg, 7, frame.Length);

            central.CmdLoginActive = false;
            central.CmdLoginInProcess = true;
            central.Send(msg);
        }

        /// <summary>
        /// CRC-32 (IEEE 802.3) de buf[0..len), little-endian.
        /// </summary>
        public static byte[] ComputeCRC32(byte[] buf, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= buf[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            crc = ~crc;
            return BitConverter.GetBytes(crc);
        }
    }
}
