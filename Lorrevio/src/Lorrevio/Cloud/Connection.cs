/*
 * Static helpers for HTTP traffic to cloud services and to devices on the local network. Url moves
 * an address onto a configured cloud origin. SendPostRequest posts JSON and returns the response
 * body, or throws, using CloudException when the error body carries an "erro" field. GetJson and
 * GetRequest make blocking GET calls that log failures and return null or empty text instead of
 * throwing. GetCloudToken and GetMonitoringName each read a single field from device JSON through
 * GetJson.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lorrevio.CommonLib;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Lorrevio.Cloud
{
    public static class Connection
    {
        public const string GOOGLE_API_URL = "https://www.googleapis.com/identitytoolkit/v3/relyingparty/verifyPassword?key=YOUR_FIREBASE_API_KEY";
        public const string LORREVIO_API_URL = "https://cloud.vendor.example/web/central/create";

        /// <summary>
        /// O endereço com a origem (esquema, host e porta) trocada por Settings.CloudUrl, quando configurado;
        /// senão o próprio endereço.
        /// </summary>
        public static string Url(string url)
        {
            // The setting is read on every call, so a changed CloudUrl applies to the next
            // request.
            var cloudUrl = global::CommonLib.Settings.Settings.GetInstance().CloudUrl;
            if (string.IsNullOrEmpty(cloudUrl))
                return url;
            // GetLeftPart(Authority) gives scheme, host and port, and cutting that many characters
            // keeps only path and query. With a 20-character authority, Substring(20) starts at
            // the path's first slash. Trimming '/' avoids a double slash, and url must be absolute
            // or the Uri constructor throws.
            return cloudUrl.TrimEnd('/') + url.Substring(new Uri(url).GetLeftPart(UriPartial.Authority).Length);
        }

        public static async Task<string> SendPostRequest(string url, string content)
        {
            // Passing an empty string means no Authorization header is sent.
            return await SendPostRequest(url, content, string.Empty);
        }
        public static async Task<string> SendPostRequest(string url, string content, string authorization)
        {
            var buffer = new StringContent(content, Encoding.UTF8, "application/json");

            // A new client is created for each call and disposed once the response has been read.
            using (HttpClient client = new HttpClient())
            {
                // Only an exactly empty string skips the header; any other token is sent with the
                // Bearer scheme.
                if (authorization != string.Empty)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authorization);

                HttpResponseMessage response;
                try
                {
                    response = await client.PostAsync(url, buffer);
                }
                catch (Exception e)
                {
                    Utils.PrintError(e.Message);
                    throw new Exception("Falha ao enviar requisição para o servidor");
                }

                Byte[] output = await response.Content.ReadAsByteArrayAsync();
                // The body is always decoded as UTF-8, whatever charset the response declares.
                string outputString = System.Text.Encoding.UTF8.GetString(output, 0, output.Length);

                if (response.IsSuccessStatusCode)
                    return outputString;

                JObject JsonResponseObj = null;

                // On a non-success status the body must be a JSON object; otherwise the parse
                // error becomes the inner exception.
                try
                {
                    JsonResponseObj = JObject.Parse(outputString);
                }
                catch (Exception e)
                {
                    throw new Exception("Falha na resposta da requisição para o servidor", e);
                }

                // An "erro" field becomes a CloudException with its text; any other error body is
                // thrown as raw text.
                if (JsonResponseObj.ContainsKey("erro"))
                {
                    throw new CloudException(JsonResponseObj["erro"].ToString());
                }
                throw new Exception(outputString);
            }
        }

        public static string GetFirebaseRequestContent(string email, string password)
        {
            // JsonConvert.ToString quotes and escapes each value, so quotes or backslashes in the
            // credentials still yield valid JSON.
            return "{\"email\":" + JsonConvert.ToString(email) + ",\"password\":" + JsonConvert.ToString(password) + ",\"returnSecureToken\":true}";
        }

        public static string GetCloudAPIRequestContent(string token)
        {
            return "{\"pin\":" + JsonConvert.ToString(token) + "}";
        }

        public static string GetCloudToken(string ipaddress, string password)
        {
            // Returns an empty string both when the request fails and when the "token" field is
            // absent.
            JObject JsonResponseObj = GetJson("http://" + ipaddress + "/token.json?p=" + password);
            if (JsonResponseObj != null && JsonResponseObj.ContainsKey("token"))
            {
                return JsonResponseObj["token"].ToString();
            }
            return string.Empty;
        }

        public static string GetMonitoringName(string ipaddress)
        {
            JObject JsonResponseObj = GetJson("http://" + ipaddress + "/monitoring.json");
            if (JsonResponseObj != null)
            {
                if (JsonResponseObj.ContainsKey("name"))
                {
                    return JsonResponseObj["name"].ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Any failure is logged and gives null. That covers network errors, error statuses that
        /// WebRequest raises as exceptions, invalid JSON and a top-level JSON array.
        /// </summary>
        public static JObject GetJson(String uri)
        {
            JObject JsonResponseObj = null;
            var request = System.Net.WebRequest.Create(uri);
            System.Net.WebResponse response = null;

            try
            {
                response = request.GetResponse();

                var statusCode = ((HttpWebResponse)response).StatusDescription;
                using (Stream stream = response.GetResponseStream())
                {
                    var jsonResponseString = new StreamReader(stream).ReadToEnd();
                    JsonResponseObj = JObject.Parse(jsonResponseString);
                }
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
                JsonResponseObj = null;
            }
            // response stays null when GetResponse threw, so it is closed only if one was
            // obtained.
            if (response != null)
                response.Close();
            return JsonResponseObj;
        }

        /// <summary>
        /// Returns the raw body. A failure also yields an empty string, so callers cannot tell it
        /// from an empty body.
        /// </summary>
        public static String GetRequest(String uri)
        {
            var request = System.Net.WebRequest.Create(uri);
            System.Net.WebResponse response = null;
            String jsonResponseString = String.Empty;
            try
            {
                response = request.GetResponse();

                var statusCode = ((HttpWebResponse)response).StatusDescription;
                using (Stream stream = response.GetResponseStream())
                {
                    jsonResponseString = new StreamReader(stream).ReadToEnd();
                }
            }
            catch (Exception e)
            {
                Utils.PrintError(e.Message);
            }
            if (response != null)
                response.Close();

            return jsonResponseString;
        }
    }
}
