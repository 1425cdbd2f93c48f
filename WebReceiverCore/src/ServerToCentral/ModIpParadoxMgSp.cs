/*
 * Builds Paradox request frames for a central by filling a 37-byte block, passing it through
 * CoreUtils.CalcChecksumParadox, and copying the result into the header array from
 * CoreUtils.CmdCabecalhoModIp at offset 7. Both builders return an empty array instead of throwing
 * when any step fails.
 */
namespace WebReceiverCore.ServerToCentral
{
    /// <summary>
    /// Classe responsável por montar os comandos paradox
    /// </summary>
    internal partial class ModIpParadoxMgSp
    {
        /// <summary>
        /// Monta o comando com 37 bytes e seus parâmetros.
        /// </summary>
        /// <param name="central">central</param>
        /// <param name="command">comando</param>
        /// <param name="param0">param 0. opcional.</param>
        /// <param name="param1">param 1. opcional</param>
        /// <returns>array comando montado</returns>
        public static byte[] sendParadoxCommand_Get(Central central,
            byte command, byte? param0 = null, byte? param1 = null)
        {
            // Callers can tell a failed build by a zero length.
            var cmbEmpty = new byte[0];

            try
            {
                var buffer = new byte[37];
                buffer[0] = 0x50;
                buffer[1] = 0x00;
                buffer[2] = 0x80;
                buffer[3] = command;
                buffer[33] = 0x01;
                // The returned array is kept, so the checksum step must come after all payload
                // bytes are written.
                buffer = CoreUtils.CalcChecksumParadox(buffer);

                var cmd = CoreUtils.CmdCabecalhoModIp(central);
                // The header array needs at least 44 bytes; otherwise Array.Copy throws and the
                // empty array is returned.
                System.Array.Copy(buffer, 0, cmd, 7, buffer.Length);

                return cmd;
            }
            catch
            {
                return cmbEmpty;
            }
        }

        /// <summary>
        /// sendParadoxCommand_Set
        /// </summary>
        public static byte[] sendParadoxCommand_Set(Central central,
            byte command, byte param0, byte? param1 = null)
        {
            var cmbEmpty = new byte[0];

            try
            {
                var buffer = new byte[37];
                // The set frame starts with 0x40 and puts param0 right after the command.
                buffer[0] = 0x40;
                buffer[1] = 0x00;
                buffer[2] = command;
                buffer[3] = param0;
                buffer = CoreUtils.CalcChecksumParadox(buffer);

                var cmd = CoreUtils.CmdCabecalhoModIp(central);
                System.Array.Copy(buffer, 0, cmd, 7, buffer.Length);

                return cmd;
            }
            catch
            {
                // Any failure gives the same zero-length result as the get builder.
                return cmbEmpty;
            }
        }
    }
}
