/*
 * Authenticates a login packet for a central by checking its CMAC, decrypting bytes 16–31 with
 * bytes 0–15 as key, then decrypting bytes 32–47 with the password and comparing them to a fixed
 * phrase. On success it fills the central's identity fields and returns true.
 */
using System;
using System.Text;

namespace WebReceiverCore
{
    class Auth
    {
        public static bool CheckLogin(Central central, byte[] packet, byte[] password)
        {
            byte[] IV = new byte[16];

            // The CMAC key is reset before CheckCMAC so the check does not depend on key state
            // left by earlier calls.
            central.ResetCmacKey();

            if (!central.CheckCMAC(packet))//invalid cmac
            {
                Lorrevio.CommonLib.Utils.PrintError("Wrong CMAC");
                return false;
            }

            //save ivN
            Buffer.BlockCopy(packet, 0, IV, 0, 16);

            //set iv N as key
            central.ResetCriptoKey(IV);

            //decript with iv N
            var uuid_field = central.Decrypt(packet, 16, 16);

            //set senha
            central.SetCryptoKey(password);

            //decript with senha
            var decrData = central.Decrypt(packet, 32, 16);
            if (Encoding.ASCII.GetString(decrData, 0, 16) != "thequickbrownfox") //wrong senha
            {
                Lorrevio.CommonLib.Utils.PrintError(BitConverter.ToString(uuid_field, 4, 12).Replace("-", "") + "Wrong Password");
                return false;
            }

            // The packet counter restarts only after both checks pass.
            central.ResetPacketCounter();

            // Bytes 4–15 of the identity block become a 24-character hex string with no dashes.
            string uuid = BitConverter.ToString(uuid_field, 4, 12).Replace("-", "");

            central.Uuid = uuid;

            central.ProductID = uuid_field[0];
            // Bytes 1 and 2 form the version, e.g. 2 and 5 give "2.5".
            central.VersaoHW = $"{uuid_field[1]}.{uuid_field[2]}";

            // Only the top three bits of byte 3 are kept, e.g. 0xA3 >> 5 gives 5.
            central.Origin = (CommonLib.Models.CentralConn)(uuid_field[3] >> 5); //remove os 5 ultimos bits

            // Runs after Uuid is assigned.
            central.RemoveDuplicatedConnection();
            
            Lorrevio.CommonLib.Utils.PrintDebug(
                                         (central.MacAddr ??  central.Uuid) +
                                         " CheckLogin - Connection - Client IP: " +
                                         central.Connection.ConnectionInfo.ClientIpAddress);
            return true;
        }
    }
}
