/*
 * Builds a 128-byte little-endian configuration payload from a JSON object. Each value setter
 * first calls HasField, which ORs the field's presence bit into a mask area starting at posMask
 * when the key exists. The setter then writes the value at a caller-held cursor and advances it by
 * the number of bytes written. Absent fields write nothing and leave the cursor unchanged, so
 * present fields are packed back to back in call order. Overloads taking their own json let nested
 * objects fill the same buffer and mask.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    internal class ConfigUtils
    {
        /// <summary>
        /// Used only through dynamic ContainsKey and indexer calls, so any object offering both
        /// works.
        /// </summary>
        private readonly dynamic json;
        /// <summary>
        /// Index of the first of up to four presence-bit bytes inside the response buffer.
        /// </summary>
        private readonly int posMask;
        private readonly byte[] response;

        public ConfigUtils(dynamic json, int posMask)
        {
            this.json = json;
            this.posMask = posMask;

            // Fixed size: a write at index 128 or beyond throws IndexOutOfRangeException.
            response = new byte[128];
        }

        public void SetByte(int pos, byte value)
        {
            response[pos] = value;
        }

        public void SetByteOr(int pos, byte mask)
        {
            response[pos] |= mask;
        }

        public byte[] GetArray()
        {
            // Returns the buffer itself, so later Set calls still change what the caller holds.
            return response;
        }

        public void SetArray(byte[] array, int arrayIndex, int pos, int length)
        {
            System.Array.Copy(array, arrayIndex, response, pos, length);
        }

        public dynamic GetJson()
        {
            return json;
        }

        public void SetByte(string field, int mask, ref int pos)
        {
            SetByte(json, field, mask, ref pos);
        }

        public void SetByte(dynamic json, string field, int mask, ref int pos)
        {
            if (HasField(json, field, mask))
            {
                response[pos] = (byte)json[field];
                pos++;
            }
        }

        public void SetByte<T>(string field, int mask, ref int pos, Dictionary<T, string> dictionary)
        {
            SetByte(json, field, mask, ref pos, dictionary);
        }

        public void SetByte<T>(dynamic json, string field, int mask, ref int pos, Dictionary<T, string> dictionary)
        {
            if (HasField(json, field, mask))
            {
                // First throws InvalidOperationException when no dictionary value equals the JSON
                // string. The matching key is cast through dynamic to byte.
                object value = dictionary.First(v => v.Value == (string)json[field]).Key;
                SetByte(pos, (byte)(dynamic)value);
                pos++;
            }
        }
        public bool HasField(string field, int mask)
        {
            return HasField(json, field, mask);
        }

        public bool HasField(dynamic json, string field, int mask)
        {
            if (json.ContainsKey(field))
            {
                SetMask(mask);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the mask byte by magnitude. For example, 0x0200 exceeds 0xFF but not 0xFFFF, so
        /// 0x02 is ORed into response[posMask + 1].
        /// </summary>
        public void SetMask(int mask)
        {
            if (mask <= 0xFF)
            {
                response[posMask] |= (byte)mask;
            }
            else if (mask <= 0xFFFF)
            {
                response[posMask + 1] |= (byte)(mask >> 8);
            }
            else if (mask <= 0xFFFFFF)
            {
                response[posMask + 2] |= (byte)(mask >> 16);
            }
            else
            {
                response[posMask + 3] |= (byte)(mask >> 24);
            }
        }

        public void SetShort(string field, int mask, ref int pos)
        {
            SetShort(json, field, mask, ref pos);
        }

        public void SetShort(dynamic json, string field, int mask, ref int pos)
        {
            if (HasField(json, field, mask))
            {
                // Low byte first, so 0x1234 is stored as 0x34 then 0x12.
                response[pos] = (byte)((short)json[field] & 0xFF);
                response[pos + 1] = (byte)(((short)json[field] >> 8) & 0xFF);
                pos += 2;
            }
        }

        public void SetInt(string field, int mask, ref int pos)
        {
            SetInt(json, field, mask, ref pos);
        }

        public void SetInt(dynamic json, string field, int mask, ref int pos)
        {
            if (HasField(json, field, mask))
            {
                response[pos] = (byte)((int)json[field] & 0xFF);
                response[pos + 1] = (byte)(((int)json[field] >> 8) & 0xFF);
                pos += 2;
            }
        }

        public void SetTime(string field, int mask, ref int pos)
        {
            SetTime(json, field, mask, ref pos);
        }

        public void SetTime(dynamic json, string field, int mask, ref int pos)
        {
            if (HasField(json, field, mask))
            {
                // "08:30" parses to 8 hours and 30 minutes, stored as bytes 8 and 30. A days part
                // is not written.
                var ts = System.TimeSpan.Parse((string)json[field]);
                response[pos] = (byte)ts.Hours;
                response[pos + 1] = (byte)ts.Minutes;
                pos += 2;
            }
        }
    }

}
