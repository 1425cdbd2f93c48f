/*
 * Bridges a web page's cloud-join request to the cloud API. Each instance registers in a shared
 * list and starts a worker thread, which asks the receiver for a token and waits up to 5 seconds
 * for SetToken to deliver it for the matching disp_id. It then signs in with the stored cloud
 * credentials to get an id token, and posts the panel token to the cloud API with it. The result
 * or an error goes back over the web socket.
 */
using Lorrevio.CommonLib;
using Newtonsoft.Json.Linq;
using Lorrevio.Cloud;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading;
using WebInterface.WebSocketComm;
using WebReceiverCore;

namespace WebInterface.Controllers
{
    public class CloudThread
    {
        /// <summary>
        /// Shared by every instance and by SetToken; all access locks on the list itself.
        /// </summary>
        private static readonly List<CloudThread> list = new List<CloudThread>();

        private readonly int centralId;
        private readonly string device;
        private readonly WebSocketObject ws;
        private string token;
        /// <summary>
        /// Released by UnlockThread when the token arrives; the worker thread blocks on it.
        /// </summary>
        private ManualResetEvent lockCloud;

        public CloudThread(WebSocketObject  ws,dynamic json)
        {  
            this.ws = ws;
            this.centralId = (int)json.disp_id;
            this.device = (string)json.device;
            this.token = "";
            // Registered before the token request is sent, so SetToken can find this instance when
            // the reply comes in.
            lock (list)
                list.Add(this);

            lockCloud = new ManualResetEvent(false);
            lockCloud.Reset();            
            new Thread(RequestThread).Start();
        }

        private void RequestThread()
        {
            dynamic resLogin = new JObject();
            resLogin.cmd = "token";
            resLogin.device = device;
            // The token request needs the panel's master password (WebReceiverCore Token.GetToken); the server adds it to
            // the commands it sends itself, as WebReceiverLegacy CommandProcess.SendJSON does.
            resLogin.password = CommonLib.Settings.Settings.GetInstance().GetPassword();
            WebReceiver.GetInstance().SendCommand(resLogin);

            dynamic cloudJoin = new JObject();
            cloudJoin.cmd = "cloud_join";

            // Waits at most 5000 ms. On a timeout the page gets "response_timeout" and no cloud
            // call is made.
            if (lockCloud.WaitOne(5000))
            {
                ProcessResponse(cloudJoin);         
            }
            else
            {
                cloudJoin.error = "response_timeout";
                SendReportToWebPage(cloudJoin);
            }

            // Removed on both paths, so a later token for this unit is not routed here and the
            // event can be released.
            lock (list)
                list.Remove(this);
            lockCloud.Dispose();
        }

        private void ProcessResponse(dynamic res)
        {
            try
            {
                CloudCredential credential = new CloudCredential();

                if (!credential.HasCredentials)
                {
                    res.error = "no_credentials";
                    SendReportToWebPage(res);
                    return;
                }

                string content = Connection.GetFirebaseRequestContent(credential.Email, credential.Password);
                // Result blocks this worker thread, and a failed task throws an
                // AggregateException, which is why the catch looks at InnerException.
                string response = Connection.SendPostRequest(Connection.Url(Connection.GOOGLE_API_URL), content).Result;
                dynamic infoToken = JObject.Parse(response);

                string url = Connection.Url(Connection.LORREVIO_API_URL);
                string cloudContent = Connection.GetCloudAPIRequestContent(this.token);

                string id = (string)infoToken.idToken;
                dynamic output = JObject.Parse(Connection.SendPostRequest(url, cloudContent, id).Result);
                res.result = output.result;

            }
            catch (Exception ex)
            {
                // Only a CloudException's message is copied into result; every failure is reported
                // as "cloud_error".
                if (ex.InnerException is CloudException)
                    res.result = ex.InnerException.Message;
                res.error = "cloud_error";
            }

            SendReportToWebPage(res);
        }

        public void SendReportToWebPage(dynamic msg)
        {
            try
            {
                // Tags the reply with this unit's disp_id so the page can match it to its request.
                msg.disp_id = this.centralId;
                WebSocketConnection.SendToWebPage(ws, msg);
            }
            catch (Exception ex)
            {
                // A failed send is only logged, so the worker thread still reaches its cleanup.
                Utils.PrintError(ex.Message);
            }
        }

        public void UnlockThread(string token)
        {
            // The token is stored before the event is set, so the woken thread reads the new
            // value.
            this.token = token;
            lockCloud.Set();
        }

        public static bool SetToken(dynamic json)
        {
            if (list == null)
                return false;

            lock (list)
            {
                // Only the first instance with a matching disp_id is released. Returns false if
                // none is waiting, for example after a timeout removed it.
                for (int i = 0; i < CloudThread.list.Count; i++)
                {
                    if (CloudThread.list[i].centralId == (int)json.disp_id)
                    {
                        list[i].UnlockThread((string)json.token);
                        return true;
                    }
                }
            }

            return false;
        }

        public static List<CloudThread> GetList()
        {
            // Returns the shared list itself, not a copy, so callers should lock on it as SetToken
            // does.
            return list;
        }
    }
}
