/*
 * Turns JSON keypad commands into binary frames and sends them to a Central. Process dispatches on
 * json.cmd to one method or to a fixed pair of methods. Each method hex-decodes json.password and
 * lays out a payload. It then asks CoreUtils for a frame built from a command code, a sub-code and
 * the payload length, copies the payload in at offset 7 and calls central.Send. Writes that carry
 * optional fields go through a ConfigUtils buffer: a fixed part with keypad ID, password and a
 * four-byte field, followed by a variable block from offset 8. Every failure inside a command
 * method is rethrown as InvalidCommandException, with the method's tag prefixed to the message.
 */
using System;
using System.Text;
using Lorrevio.CommonLib;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
    // Configurações do bluKeypad
	class KeypadConfig
	{
		// *****************************************************
		private enum MASK
		{
			/// <summary>
			/// Bit values that SetKeypadOptions combines into the options byte; PARTITIONS and
			/// DEVICE_ID are the bits passed along with the partition block and the device ID block
			/// instead.
			/// </summary>
			ENABLE = 1,
			BUZZER_ENABLE = 2,
			BUZZER_ENTRY = 4,
			IDLE_BACKLIGHT = 8,
			RSV3 = 0x10,
			RSV4 = 0x20,
			PARTITIONS = 0x40,
			DEVICE_ID = 0x80
		}
        /// <summary>
        /// Offsets into the config buffer: keypad ID at 0, password at 1 to 3, the four-byte field
        /// at 4 to 7, and variable data from 8. The display-message payload instead starts with the
        /// password at 0.
        /// </summary>
        private const int POS_USER_PASS_SYS = 0;
        private const int POS_KEYPAD_ID = 0;
		private const int POS_USER_PASS = 1;
		private const int POS_MASK = 4;
		private const int INIT_POS_CONFIG = 8;
		//
		private const int SIZE_KEYPAD_ID = 1;
		private const int SIZE_USER_PASS = 3;
		private const int SIZE_MASK = 4;
		/// <summary>
		/// SetKeypadOptions moves pos by this amount while writing only one byte, so the second
		/// byte is not written there.
		/// </summary>
		private const int SIZE_OPTIONS = 2;
		private const int SIZE_PARTITIONS = 1;
		private const int SIZE_DEVICE_ID = 3;
		// *****************************************************

		private static void SetKeypadOptions(ConfigUtils config, ref int pos)
		{
			// modified becomes true once any option field is present, even one whose value is
			// false. So the byte is written whenever at least one field exists, and pos is left
			// untouched when none does.
			bool modified = false;
			// Primeiro byte
			byte options = 0;
			if (config.HasField("enable", (int)MASK.ENABLE))
			{
				options |= (dynamic)config.GetJson().enable == true ? (byte)MASK.ENABLE : (byte)0;
				modified = true;
			}
			if (config.HasField("buzzerEnable", (int)MASK.BUZZER_ENABLE))
			{
				options |= (dynamic)config.GetJson().buzzerEnable == true ? (byte)MASK.BUZZER_ENABLE : (byte)0;
				modified = true;
			}
			if (config.HasField("buzzerEntry", (int)MASK.BUZZER_ENTRY))
			{
				options |= (dynamic)config.GetJson().buzzerEntry == true ? (byte)MASK.BUZZER_ENTRY : (byte)0;
				modified = true;
			}
			if (config.HasField("idleBacklight", (int)MASK.IDLE_BACKLIGHT))
			{
                // The low three bits of idleBacklight move up to bits 3 to 5 of the byte. For
                // example, 5 (binary 101) sets 0x08 and 0x20, giving 0x28; higher bits of the
                // value are ignored.
                int idleBacklight = config.GetJson().idleBacklight;
                for (int i = 0; i < 3; i++)
                {
                    options |= (idleBacklight & (0x01 << i)) != 0 ? (byte)(0x08 << i) : (byte)0;
                }
                modified = true;
			}
			if (config.HasField("rsv3", (int)MASK.RSV3))
			{
				options |= (dynamic)config.GetJson().rsv3 == true ? (byte)MASK.RSV3 : (byte)0;
				modified = true;
			}
			if (config.HasField("rsv4", (int)MASK.RSV4))
			{
				options |= (dynamic)config.GetJson().rsv4 == true ? (byte)MASK.RSV4 : (byte)0;
				modified = true;
			}
			if (modified)
			{
				// Only the byte at pos is written; pos then moves by two, so the next block starts
				// two bytes later.
				config.SetByte(pos, options);
				pos += SIZE_OPTIONS;
			}
		}

		/// <summary>
		/// Lê as mensagens do display de sistema
		/// </summary>
		/// <param name="central"></param>
		/// <param name="json"></param>
		public static void GetSystemDisplayMsg(Central central, dynamic json)
		{
			try
			{
				// The password is the whole payload, so its decoded length is passed as the
				// payload length and it is copied in at offset 7.
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(135, 2, password.Length, central);
				//
				Array.Copy(password, 0, data, 7, password.Length);
				//
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadCongir-GetSystemDisplayMsg(): " + exc.Message);
			}
		}

		/// <summary>
		/// Lê alguns paramentros do bluKeypad
		/// </summary>
		/// <param name="central"></param>
		/// <param name="json"></param>
		public static void Get(Central central, dynamic json)
		{
			try
			{
				// Four-byte payload: keypad ID in byte 0, password from byte 1. A password shorter
				// than three bytes leaves the rest zero. A longer one makes Array.Copy throw,
				// which surfaces as InvalidCommandException.
				byte[] header = new byte[SIZE_KEYPAD_ID + SIZE_USER_PASS];
				//
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				Array.Copy(password, 0, header, SIZE_KEYPAD_ID, password.Length);
				//
				header[POS_KEYPAD_ID] = (byte)json.keypad;
				//
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(140, 0, header.Length, central);
				//
				Array.Copy(header, 0, data, 7, header.Length);
				//
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.Get(): " + exc.Message);
			}
		}
		/// <summary>
		/// Define as mensagens do display de sistema
		/// </summary>
		/// <param name="central"></param>
		/// <param name="json"></param>
		public static void SetSystemDisplayMsg(Central central, dynamic json)
		{
			try
			{
				// Returns without sending anything when neither line is given, so a payload
				// holding only the password is never sent.
				if ((!json.ContainsKey("displayMsgLine1")) && (!json.ContainsKey("displayMsgLine2")))
				{
					return;
				}
				// The literal 4 equals POS_MASK, the same argument the other write commands use.
				ConfigUtils config = new ConfigUtils(json, 4);

				int pos = POS_USER_PASS_SYS;

				// Carrega a senha
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				config.SetArray(password, 0, pos, password.Length);
				// pos moves a fixed three bytes whatever the decoded password length, so the
				// messages always start at offset 3.
				pos += SIZE_USER_PASS;

				// Carrega a mensagem da linha 1
				byte[] msg = new byte[SIZE_OPTIONS << 4];
				if (json.ContainsKey("displayMsgLine1"))
				{
					byte[] buffer = Encoding.ASCII.GetBytes((string)json.displayMsgLine1);
					Buffer.BlockCopy(buffer, 0, msg, 0, buffer.Length > 16 ? 16 : buffer.Length);
				}

				// Carrega a mensagem da linha 2
				if (json.ContainsKey("displayMsgLine2"))
				{
					byte[] buffer = Encoding.ASCII.GetBytes((string)json.displayMsgLine2);
					Buffer.BlockCopy(buffer, 0, msg, 16, buffer.Length > 16 ? 16 : buffer.Length);
				}

				config.SetArray(msg, 0, pos, msg.Length);

				// Total payload is 3 + 32 = 35 bytes.
				pos += (SIZE_OPTIONS << 4);
				//
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(135, 3, pos, central);
				Array.Copy(config.GetArray(), 0, data, 7, pos);
				central.Send(data);
			}
			catch (Exception exc)
			{
                throw new InvalidCommandException("KeypadConfig - SetSystemDisplayMsg(): " + exc.Message);
			}
		}
        
		/// <summary>
		/// Define alguns paramentros do bluKeypad
		/// </summary>
		/// <param name="central"></param>
		/// <param name="json"></param>
		public static void Set(Central central, dynamic json)
		{
			try
			{
				// The fixed part goes in first, then options and partitions are appended from
				// offset 8. pos ends at 8 with neither, 9 with only partitions, 10 with only
				// options and 11 with both.
				ConfigUtils config = new ConfigUtils(json, POS_MASK);
				//
				int pos = INIT_POS_CONFIG;

				// *** CONFIG COMMAND ***
				// Do segundo ao quarto byte, a senha de usuário
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				config.SetArray(password, 0, POS_USER_PASS, password.Length);
				// Primeiro byte contém o ID do keypad
                config.SetByte(POS_KEYPAD_ID, (byte)(int)json.keypad);
				
                // Opções
                SetKeypadOptions(config, ref pos);

				// Partições
				if (config.HasField("partitions", (int)MASK.PARTITIONS))
				{
					byte partition = 0;
					// Each partition number n sets bit n-1, so [1, 3] gives 0x01 | 0x04 = 0x05;
					// only numbers 1 to 8 map onto a bit of the byte.
					for (int i = 0; i < json.partitions.Count; i++) {
						partition |= (byte)(1 << ((int)json.partitions[i] - 1));
					}
					config.SetByte(pos, partition);
					pos++;
				}
				//
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(140, 1, pos, central);
				// pos is both the length given to CmdCabecalhoLorrevio and the count copied from
				// offset 7, so the two always match.
				Array.Copy(config.GetArray(), 0, data, 7, pos);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.Set(): " + exc.Message);
			}
		}

		/// <summary>
		/// Builds the same frame as SetBind, but the three device ID bytes are zero. The payload is
		/// always 11 bytes (8 fixed plus 3) and uses the same 140/1 codes as Set.
		/// </summary>
		public static void Unbind(Central central, dynamic json)
		{
			try
			{
				ConfigUtils config = new ConfigUtils(json, POS_MASK);
				//
				int pos = INIT_POS_CONFIG;

				// *** COMMAND CONFIG ***
				// Do segundo ao quarto byte, a senha de usuário
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				config.SetArray(password, 0, POS_USER_PASS, password.Length);
				// Primeiro byte contém o ID do keypad
				config.SetByte(POS_KEYPAD_ID, (byte)(int)json.keypad);
				// ID do device zerado
				byte[] data = new byte[SIZE_DEVICE_ID];
				// Marks the device ID block as present even though its bytes are all zero.
				config.SetMask((int)MASK.DEVICE_ID);

				config.SetArray(data, 0, pos, data.Length);
				pos += data.Length;
				//
				data = CoreUtils.CmdCabecalhoLorrevio(140, 1, pos, central);
				Array.Copy(config.GetArray(), 0, data, 7, pos);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("BellConfig.Unbind(): " + exc.Message);
			}
		}

		/// <summary>
		/// Sends only the keypad ID and password, four bytes, under sub-code 2 of command 140.
		/// </summary>
		public static void Bind(Central central, dynamic json)
		{
			try
			{
				byte[] header = new byte[SIZE_KEYPAD_ID + SIZE_USER_PASS];
				//
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);

				Array.Copy(password, 0, header, SIZE_KEYPAD_ID, password.Length);

				// *** COMMAND CONFIG ***
				// Copia o ID do keypad
				header[POS_KEYPAD_ID] = (byte)json.keypad;
				//
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(140, 2, header.Length, central);
				Array.Copy(header, 0, data, 7, header.Length);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.Bind(): " + exc.Message);
			}
		}

		public static void SetBind(Central central, dynamic json)
		{
			try
			{
				ConfigUtils config = new ConfigUtils(json, POS_MASK);
				//
				int pos = INIT_POS_CONFIG;

				// *** COMMAND CONFIG ***
				// Do segundo ao quarto byte, a senha de usuário
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);
				config.SetArray(password, 0, POS_USER_PASS, password.Length);
				// Primeiro byte contém o ID do keypad
				config.SetByte(POS_KEYPAD_ID, (byte)(int)json.keypad);
				// ID do device
				int value = Convert.ToInt32(json.deviceID);
				// The device ID is packed low byte first into three bytes, so 0x123456 becomes
				// 0x56, 0x34, 0x12; bits above the 24th are dropped.
				byte[] data = new byte[SIZE_DEVICE_ID] { (byte)(value & 0x00FF), (byte)(value >> 8), (byte)(value >> 16) };
				// MASK.DEVICE_ID marks the three-byte device ID block at pos.
				config.SetMask((int)MASK.DEVICE_ID);

				config.SetArray(data, 0, pos, data.Length);
				pos += data.Length;
				//
				data = CoreUtils.CmdCabecalhoLorrevio(140, 1, pos, central);
				Array.Copy(config.GetArray(), 0, data, 7, pos);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.SetBind(): " + exc.Message);
			}
		}

		/// <summary>
		/// Sends the same four-byte keypad ID and password payload as Bind, under sub-code 4.
		/// </summary>
		public static void ResetDefault(Central central, dynamic json)
		{
			try
			{
				byte[] header = new byte[SIZE_KEYPAD_ID + SIZE_USER_PASS];
				//
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);

				Array.Copy(password, 0, header, SIZE_KEYPAD_ID, password.Length);

				// *** COMMAND CONFIG ***
				// Copia o ID do keypad
				header[POS_KEYPAD_ID] = (byte)json.keypad;
				//
				byte[] data = CoreUtils.CmdCabecalhoLorrevio(140, 4, header.Length, central);
				Array.Copy(header, 0, data, 7, header.Length);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.ResetDefault(): " + exc.Message);
			}
		}


		/// <summary>
		/// Unlike ResetDefault, the keypad ID is never set, so byte 0 of the payload stays zero;
		/// sent under sub-code 5.
		/// </summary>
		public static void ResetAll(Central central, dynamic json)
		{
			try
			{
				byte[] header = new byte[SIZE_KEYPAD_ID + SIZE_USER_PASS];
				//
				byte[] password = Lorrevio.CommonLib.Utils.HexToByteArray((string)json.password);

				Array.Copy(password, 0, header, SIZE_KEYPAD_ID, password.Length);

				byte[] data = CoreUtils.CmdCabecalhoLorrevio(140, 5, header.Length, central);
				Array.Copy(header, 0, data, 7, header.Length);
				central.Send(data);
			}
			catch (Exception exc)
			{
				throw new InvalidCommandException("KeypadConfig.Get(): " + exc.Message);
			}
		}

		/// <summary>
		/// Routes json.cmd to its sender. The get and set commands send two frames in order,
		/// display messages first, and block the calling thread for 100 ms between them. That wait
		/// happens even when SetSystemDisplayMsg returns without sending. Any other cmd throws
		/// InvalidCommandException.
		/// </summary>
		public static void Process(Central central, dynamic json)
		{
			switch ((string)json.cmd)
			{
			case "config_keypad_get":
				KeypadConfig.GetSystemDisplayMsg(central, json);
				System.Threading.Thread.Sleep(100);
				KeypadConfig.Get(central, json);
				break;
			case "config_keypad_set":
				KeypadConfig.SetSystemDisplayMsg(central, json);
				System.Threading.Thread.Sleep(100);
				KeypadConfig.Set(central, json);
				break;
			case "config_keypad_bind":
				KeypadConfig.Bind(central, json);
				break;
			case "config_keypad_unbind":
				KeypadConfig.Unbind(central, json);
				break;
			case "config_keypad_setbind":
				KeypadConfig.SetBind(central, json);
				break;
			case "config_keypad_reset":
				KeypadConfig.ResetDefault(central, json);
				break;
			case "config_keypad_reset_all":
				KeypadConfig.ResetAll(central, json);
				break;
			default:
				throw new InvalidCommandException();
			}
		}
	}
}
