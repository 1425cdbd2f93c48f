/*
 * Builds a Paradox arm or disarm command for a central from a JSON request, and returns the framed
 * message or an empty array when the request is rejected or anything throws. It checks the
 * partition id against the product's partition count, fills a 37-byte frame, checksums it, and
 * copies it into the header message.
 */
using Fleck;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using Lorrevio.Database;
using System;

namespace WebReceiverCore.ServerToCentral
{
    partial class ModIpParadoxMgSp
    {
        public static byte[] CmdArmDisarm(Central central, dynamic json)
        {
            var zero = new byte[0];
            try
            {
                // Ids outside 1..partitions are rejected unless they are exactly 255.
                if ((json["id"] < 1 || json["id"] > Lorrevio.Database.Model.ProductParams[(int)central.ProductID.Value].partitions)
                    && json["id"] != 255)
                {
                    ErrorCmd(central, "update_partition", "wrong_cmd");
                    return zero;
                }

                var frame = new byte[37];
                frame[0] = 64;
                frame[1] = 0;
                // Id 255 gets the fixed value 2, and other ids become zero-based, so id 3 also
                // becomes 2.
                if (json["id"] == 255)
                    frame[3] = 2;
                else
                    frame[3] = (byte)(((byte)json.id & byte.MaxValue) - 1);

                // A disarm command ignores "modo". Without "modo" the code is 4, "stay" gives 2
                // and "sleep" gives 3, and any other "modo" is rejected.
                if (json["cmd"] == "desarma_particao")
                    frame[2] = 5;
                else if (!Utils.HasOwnProperty(json, "modo"))
                    frame[2] = 4;
                else if (json["modo"] == "stay")
                    frame[2] = 2;
                else if (json["modo"] == "sleep")
                    frame[2] = 3;
                else
                {
                    ErrorCmd(central, "update_partition", "wrong_cmd");
                    return zero;
                }

                // The checksum is taken only after every field is set.
                frame = CoreUtils.CalcChecksumParadox(frame);
                var msg = CoreUtils.CmdCabecalhoModIp(central);
                // The frame starts at index 7 of the header message.
                Array.Copy(frame, 0, msg, 7, frame.Length);
                return msg;
            }
            catch
            {
                // Any exception, such as a missing field, yields the empty array without calling
                // ErrorCmd.
                return zero;
            }
        }
    }
}
