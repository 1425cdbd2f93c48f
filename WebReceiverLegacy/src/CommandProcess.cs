/*
 * Keeps a 64-byte response buffer, prefilled with header bytes and a few PKT-indexed fields, and a
 * 32-byte zone bypass buffer, and provides a BCD encoder and a partition request sent through
 * SendJSON.
 */
using CommonLib;
using Newtonsoft.Json.Linq;

namespace WebReceiverLegacy
{
    internal partial class CommandProcess
    {
        private readonly DRALELINConnection dralelinConnection;
        private readonly byte[] dralelinResponse;
        private readonly byte[] bypassZonas;

        private byte controlePart1;
        private int cmdPart;

        public CommandProcess(DRALELINConnection conn)
        {
            dralelinConnection = conn;
            // Only these three header bytes and four PKT slots are set here; every other byte
            // starts at zero.
            dralelinResponse = new byte[64];
            bypassZonas = new byte[32];
            dralelinResponse[0] = 0x36;
            dralelinResponse[1] = 0xA2;
            dralelinResponse[2] = 0x02;
            dralelinResponse[(int)PKT.BAT] = 0x00;
            dralelinResponse[(int)PKT.IP1] = 7;
            dralelinResponse[(int)PKT.PART_3] = 0x01;
            dralelinResponse[(int)PKT.PART_4] = 0x01;
        }

        private byte ToBCD(byte value)
        {
            // Packs tens into the high nibble and units into the low one, e.g. 42 becomes 0x42;
            // values above 99 do not fit two digits.
            return (byte)(value % 10 | (value / 10 << 4));
        }

        public void RequestPartition(int partition)
        {
            // On a dynamic JObject each assigned member becomes a JSON property, giving
            // {"cmd":"get_particao","particao":partition}.
            dynamic req = new JObject();
            req.cmd = "get_particao";
            req.particao = partition;
            SendJSON(req);
        }
    }
}
