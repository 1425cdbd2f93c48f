/*
 * Turns JSON requests about alarm partitions into binary commands for a central. Each method
 * decodes the hex password and builds a payload. It asks CoreUtils.CmdCabecalhoLorrevio for a
 * buffer, passing 2, a sub-command and the payload length. It copies the payload into that buffer
 * at offset 7 and passes it to central.Send. Any exception is rethrown as InvalidCommandException,
 * prefixed with the method name. ArmDisarm alone reports rejected requests through
 * JsonProcess.CommandCallback as an update_partition response instead of throwing.
 */
using Newtonsoft.Json;
using Lorrevio.CommonLib;
using System;
using System.Linq;
using WebReceiverCore.Errors;


namespace WebReceiverCore.ServerToCentral
{
	class Partition
	{
		public static void GetPartitions(Central central, dynamic json)
		{
			try
			{
				var data = Utils.HexToByteArray((string)json.password);
				var txBuffer = CoreUtils.CmdCabecalhoLorrevio(2, 0, data.Length, central);

				Array.Copy(data, 0, txBuffer, 7, data.Length);

				central.Send(txBuffer);
			}
			catch (Exception e)
			{
				throw new InvalidCommandException("GetPartitions(): " + e.Message);
			}
		}

		public static void GetPartition(Central central, dynamic json)
		{
			try
			{
				byte[] data = new byte[4];
				// The request numbers partitions from 1, but the payload uses a zero-based index,
				// so particao 1 is sent as 0.
				data[0] = json.particao - 1;
				{
					var data_ = Utils.HexToByteArray((string)json.password);
					// The password fills bytes 1 to 3, so a password longer than 3 bytes makes
					// Array.Copy throw.
					Array.Copy(data_, 0, data, 1, data_.Length);
				}
				var txBuffer = CoreUtils.CmdCabecalhoLorrevio(2, 1, data.Length, central);

				Array.Copy(data, 0, txBuffer, 7, data.Length);

				central.Send(txBuffer);
			}
			catch (Exception e)
			{
				throw new InvalidCommandException("GetPartion(): " + e.Message);
			}
		}
		public static void ArmDisarm(Central central, dynamic json)
		{
			dynamic response = new Newtonsoft.Json.Linq.JObject();
			try
			{
				byte cmd;
				byte[] data;
				var id = json["id"];
				// Valid ids run from 1 to the partition count of the central's product. The value
				// 255 is also accepted and stands for all partitions in one command.
				if ((id < 1 || id > Lorrevio.Database.Model.ProductParams[central.ProductID.Value].partitions) && id != 255)
				{
					response.cmd = "update_partition";
					response.error = "invalid";
					response.device = central.Uuid;

					JsonProcess.CommandCallback?.Invoke(response);

					return;
				}

				var password = Utils.HexToByteArray((string)json.password);
				if (id == 255)
				{
					// For id 255 the layout is: byte 0 holds 255, byte 1 holds the action code,
					// bytes 2 to 4 hold the password and byte 5 holds the option bits.
					data = new byte[6];
					data[0] = (byte)((byte)json.id & 0xFF);
					cmd = 7;
				}
				else
				{
					data = new byte[5];
					// The per-partition layout is: byte 0 holds the zero-based index and bytes 1
					// to 4 hold the password. The action is carried by cmd (2 arm, 3 stay, 4
					// sleep, 5 disarm).
					data[0] = (byte)(((byte)json.id & 0xFF) - 1);
					cmd = 2;
					Array.Copy(password, 0, data, 1, password.Length);
				}

				if (json.cmd == "arma_particao")
				{
					if (Lorrevio.CommonLib.Utils.HasOwnProperty(json, "modo"))
					{
						var mod = json.modo;

						//stay mode
						if (mod == "stay")
						{
							if (id != 255)
							{
								cmd = 3;
							}
							else
							{
								data[1] = 3;
								// The action code sent in byte 1 is also stored on the central as
								// LastCmdMask.
								central.LastCmdMask = 3;
								Array.Copy(password, 0, data, 2, password.Length);
							}
						}
						//sleep mode
						else if (mod == "sleep")
						{
							if (id != 255)
							{
								cmd = 4;
							}
							else
							{
								data[1] = 4;
								central.LastCmdMask = 4;
								Array.Copy(password, 0, data, 2, password.Length);
							}
						}
						else if (id == 255)
						{
							data[1] = 2;
							central.LastCmdMask = 2;
							Array.Copy(password, 0, data, 2, password.Length);
						}
					}
					else
					{
						if (id == 255)
						{
							data[1] = 2;
							central.LastCmdMask = 2;
							Array.Copy(password, 0, data, 2, password.Length);
						}
					}

					//options
					for (var i = 0; Lorrevio.CommonLib.Utils.HasOwnProperty(json, "option") && (i < json.option.Count); ++i)
					{
						//instant trigger
						if (json.option[i] == "instant")
						{
							// Option flags go into the payload's last byte: bit 4 is set for
							// instant and bit 3 for force.
							if (id != 255)
							{
								data[4] |= (1 << 4);
							}
							else
							{
								data[5] |= (1 << 4);
							}
						}
						//forced trigger
						else if (json.option[i] == "force")
						{
							if (id != 255)
							{
								data[4] |= (1 << 3);
							}
							else
							{
								data[5] |= (1 << 3);
							}
						}
					}
				}
				else if (json.cmd == "desarma_particao")
				{
					if (id != 255)
					{
						cmd = 5;
					}
					else
					{
						data[1] = 5;
						central.LastCmdMask = 5;
						Array.Copy(password, 0, data, 2, password.Length);
					}
				}
				else
				{
					response.cmd = "update_partition";
					response.error = "wrong_cmd";
					response.device = central.Uuid;

					JsonProcess.CommandCallback?.Invoke(response);

					return;
				}
				var txBuffer = CoreUtils.CmdCabecalhoLorrevio(2, cmd, data.Length, central);

				Array.Copy(data, 0, txBuffer, 7, data.Length);

				central.Send(txBuffer);
			}
			catch (Exception e)
			{
				throw new InvalidCommandException("ArmDisarm(): " + e.Message);
			}
		}
	}
}
