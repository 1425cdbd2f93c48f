/*
 * Turns a byte message into a JSON object, filling in a token reply only when the second byte is 1
 * and otherwise returning an empty object.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace WebReceiverCore.Core.CentralToServer
{
    class Token
    {
        public static void TokenResponse(byte[] data, ref dynamic response)
        {
            response.cmd = "token";
            // Reads bytes 7 through 20 as ASCII and strips NUL padding, so data needs at least 21
            // bytes.
            response.token = Encoding.ASCII.GetString(data, 7, 14).Trim(new char[] { '\0' });
        }

        public static JObject Process(byte[] data)
        {
            dynamic response = new JObject();

            if (data[1] == 1)
                TokenResponse(data, ref response);

            return response;
        }
    }
}
