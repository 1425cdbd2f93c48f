/*
 * Turns a central-to-server packet into a JSON reply: Process dispatches on byte 1, and for
 * sub-command 0 Get names the privilege code in byte 7.
 */
namespace WebReceiverCore.Core.CentralToServer.Config
{
    class Privilege
    {
        public static Newtonsoft.Json.Linq.JObject Get(byte[] data)
        {
            dynamic res = new Newtonsoft.Json.Linq.JObject();

            res.cmd = "config_privilege_get";

            string tmp;
            // Unknown codes fall back to the name stored under key 0.
            if (!Const.USER_PRIVILEGE.TryGetValue(data[7], out tmp))
                tmp = Const.USER_PRIVILEGE[0];
            res.privilege = tmp;

            return res;
        }

        public static Newtonsoft.Json.Linq.JObject Process(byte[] data)
        {
            switch (data[1])
            {
                case 0: // GET
                    return Get(data);
            }
            // Any other sub-command yields null.
            return null;
        }
    }
}
