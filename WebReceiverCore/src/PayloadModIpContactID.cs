/*
 * Turns a binary reply frame into a JSON response object. Process sends frames whose first byte is
 * 0x0A to GetPGM when byte 1 is 0x02, or to UpdatePGM otherwise, and both fill one shared object
 * by ref. Any exception becomes cmd "wrong_cmd".
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.Database;

namespace WebReceiverCore
{
	internal class PayloadModIpContactID
	{
		public static void GetPGM(Central central, byte[] data, ref dynamic response)
		{
			response.cmd = "get_pgm";
			// A nonzero status byte is looked up as the error text, and the "wrong password" text
			// switches cmd to "password".
			if (data[7] != 0)
			{
				response.error = Const.PGM_CALLBACK[data[7]];
				if (response.error == "wrong password") response.cmd = "password";
			}
			else
			{
				JArray _pgms = new JArray();
				// The product's PGM count sets how many state bytes from index 8 are read; only
				// bit 0 counts, so 0x03 at index 8 gives pgm 1 ativada true.
				for (int i = 0; i < Model.ProductParams[(int)central.ProductID.Value].pgms; i++)
				{
					dynamic _pgm = new JObject();
					_pgm.pgm = i + 1;
					_pgm.ativada = (data[8 + i] & 0x01) == 0x01;
					_pgms.Add(_pgm);
				}
				response.result = _pgms;
			}
		}

		public static void UpdatePGM(byte[] data, ref dynamic response)
		{
			response.cmd = "update_pgm";
			if (data[7] != 0)
			{
				response.error = Const.PGM_CALLBACK[data[7]];
				if (response.error == "wrong password") response.cmd = "password";
			}
			else if (data[9] == 0xFF)
			{
				// A state byte of 0xFF is reported with error entry 1 even though the status byte
				// was zero.
				response.error = Const.PGM_CALLBACK[1];
			}
			else
			{
				// The device index is zero-based, so 0 is reported as pgm 1.
				response.pgm = data[8] + 1;
				response.ativada = (data[9] & 0x01) == 0x01;
			}
		}

		public static JObject Process(Central central, byte[] data)
		{
			Console.WriteLine("Recebido Payload Mod IP 0x05: " + $"========> {BitConverter.ToString(data).Replace("-", " ")}");
			try
			{
				dynamic o = new JObject();
				if (data[0] == 0x0A)
				{
					if (data[1] == 0x02)
					{
						GetPGM(central, data, ref o);
					}
					else
					{
						UpdatePGM(data, ref o);
					}
					return o;
				}
				// Frames with any other first byte get an empty object.
				return o;
			}
			catch
			{
				dynamic o = new JObject();
				o.cmd = "wrong_cmd";
				return o;
			}
		}
	}
}
