/*
 * Turns a "config_privilege_get" JSON request into a command holding the hex-decoded password and
 * sends it to the central; any other command or failure raises InvalidCommandException.
 */
using System;
using WebReceiverCore.Errors;

namespace WebReceiverCore.Core.ServerToCentral.Config
{
	class Privilege
	{
		public static void Get(Central central, dynamic json)
		{
			try
			{
				string password = json.password;
				var nPwd = Lorrevio.CommonLib.Utils.HexToByteArray(password);
				var cmd = CoreUtils.CmdCabecalhoLorrevio(136, 0, nPwd.Length, central);
				// The password bytes go after the first seven bytes of the buffer built with their
				// length.
				Array.Copy(nPwd, 0, cmd, 7, nPwd.Length);

				central.Send(cmd);
			}
			catch (Exception e)
			{
				// Any failure is rethrown with the method name prefixed to its message.
				throw new InvalidCommandException("Privilege.Get(): " + e.Message);
			}
		}

		public static void Process(Central central, dynamic json)
		{
			if ((string)json.cmd == "config_privilege_get")
			{
				Get(central, json);
			}
			else
			{
				throw new InvalidCommandException();
			}
		}
	}
}
