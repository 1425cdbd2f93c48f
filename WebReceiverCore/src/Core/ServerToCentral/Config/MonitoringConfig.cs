/*
 * Sends a hex-decoded password to a central in a command with code 133, then blocks for up to one
 * second waiting for a reply signal. The signal is a static cancellation token that
 * CancelSingleRequestToken cancels. A cancel only counts if WaitForSingleResponse has already
 * created the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    partial class MonitoringConfig
    {
        private const int POS_USER_PASS = 1;

        /// <summary>
        /// Shared by the waiter and the canceller; each wait replaces it, and cancelling disposes
        /// it and sets it to null.
        /// </summary>
        public static CancellationTokenSource singleRequestTokenSource;

        public static bool WaitForSingleResponse()
        {
            Console.WriteLine("Waiting Single Request");
            singleRequestTokenSource = new CancellationTokenSource();
            try
            {
                // A cancel within one second ends the wait early and returns true; a full
                // one-second timeout returns false, as does any other exception.
                Task.Delay(1000, singleRequestTokenSource.Token).GetAwaiter().GetResult();
            }
            catch (TaskCanceledException )
            {
                return true;
            }
            catch
            {

            }

            return false;
        }

        public static void CancelSingleRequestToken()
        {
            if (singleRequestTokenSource != null)
            {
                Console.WriteLine("Cancel Single Request Token");
            }
            // The null-conditional calls make this a no-op when no wait is pending.
            singleRequestTokenSource?.Cancel();
            singleRequestTokenSource?.Dispose();
            singleRequestTokenSource = null;
        }
        public static void Get(Central central, dynamic json)
        {
            try
            {
                var newPassword = Utils.HexToByteArray((string)json.password);
                var resp = CoreUtils.CmdCabecalhoLorrevio(133, 0, newPassword.Length, central);

                // The password bytes go in at offset 7, after the header; the header builder is
                // given the password length as well.
                Array.Copy(newPassword, 0, resp, 7, newPassword.Length);

                central.Send(resp);
                if(WaitForSingleResponse())
                {
                    var resp2 = central.MonitRespSet;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including bad hex or a missing password field, is rethrown as
                // InvalidCommandException, keeping only the message.
                throw new InvalidCommandException($"MonitoringConfig.Get(): {ex.Message}");
            }
        }

        public static byte[] MontCmdPasswd(dynamic json, int tam)
        {
            // A password longer than tam makes Array.Copy throw; a shorter one leaves trailing
            // zero bytes.
            var resp = new byte[tam];
            var newPassword = Utils.HexToByteArray((string)json.password);
            Array.Copy(newPassword, 0, resp, 0, newPassword.Length);

            return resp;
        }
    }
}
