/*
 * Turns JSON date and time requests into binary commands and sends them to a central. Process
 * reads json.cmd and passes the request to one of seven builders. Each builder decodes the hex
 * password and lays out a payload, then asks CoreUtils.CmdCabecalhoLorrevio for an array with
 * group 134 and a subcode from 0 to 6. It copies the payload in from index 7 and passes the array
 * to central.Send. The get actions and Reset send the password alone, while the set actions add
 * time, server or zone data after it.
 */
using Lorrevio.CommonLib;
using System;
using System.Text;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    class DateTimeConfig
    {
        /// <summary>
        /// Asks for the central's clock with subcode 0. The payload is the decoded password at
        /// whatever length it has, and that length is given to the header call.
        /// </summary>
        public static void GetTime(Central central, dynamic json)
        {
            try
            {
                byte[] payload = Utils.HexToByteArray((string)json.password);
                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 0, payload.Length, central);
                // The payload starts at index 7 of the returned array, so that array must hold at
                // least 7 plus the payload length or Array.Copy throws.
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                // Any exception, including one from Send, is rethrown as InvalidCommandException
                // with the original message, so callers handle one exception type.
                throw new InvalidCommandException("DateTime.GetTime(): " + e.Message);
            }
        }

        public static void SetTime(Central central, dynamic json)
        {
            try
            {
                // This is a fixed 7-byte layout: the password at the start and the timestamp
                // written from index 3 on, which leaves four bytes for it.
                byte[] payload = new byte[7];
                byte[] password = Utils.HexToByteArray((string)json.password);

                // A password longer than 7 bytes makes this copy throw, and any bytes it does not
                // fill stay zero.
                Array.Copy(password, 0, payload, 0, password.Length);
                Utils.InsertIntOnArray(payload, 3, (int)json.timestamp);

                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 1, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.SetTime(): " + e.Message);
            }
        }

        public static void GetNTP(Central central, dynamic json)
        {
            try
            {
                byte[] payload = Utils.HexToByteArray((string)json.password);
                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 2, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.GetNTP(): " + e.Message);
            }
        }

        public static void SetNTP(Central central, dynamic json)
        {
            try
            {
                // The layout is 3 password bytes, then the server name in bytes 3 to 35. Unused
                // bytes stay zero, so a short name arrives zero-padded.
                byte[] payload = new byte[36];
                byte[] password = Utils.HexToByteArray((string)json.password);
                Array.Copy(password, 0, payload, 0, password.Length);

                byte[] url_bytes = Encoding.ASCII.GetBytes((string)json.ntp);
                // Names longer than the 33 bytes after the password are cut to their first 33.
                Array.Copy(url_bytes, 0, payload, 3, (url_bytes.Length > 33 ? 33 : url_bytes.Length));

                // Subcode 3 always carries 36 payload bytes, whatever the name's length.
                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 3, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.SetNTP(): " + e.Message);
            }
        }

        public static void GetTimezone(Central central, dynamic json)
        {
            try
            {
                byte[] payload = Utils.HexToByteArray((string)json.password);
                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 4, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.GetTimezone(): " + e.Message);
            }
        }

        public static void SetTimezone(Central central, dynamic json)
        {
            try
            {
                // The five bytes are the password slot, then the shifted zone at index 3 and the
                // daylight saving value at index 4.
                byte[] payload = new byte[5];
                byte[] password = Utils.HexToByteArray((string)json.password);
                Array.Copy(password, 0, payload, 0, password.Length);

                // The zone is shifted by 11 before it is stored, so -3 is sent as 8, 0 as 11 and
                // +3 as 14.
                payload[3] = (byte)((int)json.timezone + 11);
                // Only the low byte of the int is sent, so 0 and 1 pass through unchanged.
                payload[4] = (byte)((int)json.daylightSaving);

                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 5, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.SetTimezone(): " + e.Message);
            }
        }

        /// <summary>
        /// Sends subcode 6 with only the password, with no other data, like the get actions.
        /// </summary>
        public static void Reset(Central central, dynamic json)
        {
            try
            {
                byte[] payload = Utils.HexToByteArray((string)json.password);
                byte[] command = CoreUtils.CmdCabecalhoLorrevio(134, 6, payload.Length, central);
                Array.Copy(payload, 0, command, 7, payload.Length);
                central.Send(command);
            }
            catch (Exception e)
            {
                throw new InvalidCommandException("DateTime.Reset(): " + e.Message);
            }
        }

        public static void Process(Central central, dynamic json)
        {
            // A null cmd matches no case and falls to default.
            switch ((string)json.cmd)
            {
                case "config_time_get_time":
                    GetTime(central, json);
                    break;
                case "config_time_set_time":
                    SetTime(central, json);
                    break;
                case "config_time_get_ntp":
                    GetNTP(central, json);
                    break;
                case "config_time_set_ntp":
                    SetNTP(central, json);
                    break;
                case "config_time_get_timezone":
                    GetTimezone(central, json);
                    break;
                case "config_time_set_timezone":
                    SetTimezone(central, json);
                    break;
                case "config_time_reset":
                    Reset(central, json);
                    break;
                // This exception has no message and no method-name prefix, unlike the ones the
                // handlers throw.
                default:
                    throw new InvalidCommandException();
            }
        }
    }
}
