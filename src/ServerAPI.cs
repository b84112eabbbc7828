using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalviLor
{
    /// <summary>
    /// Asks the server at Settings.Instance.ServerUrl which sites it supports and what a page holds.
    /// Each call runs on a worker and calls back there; the form moves to the UI thread itself.
    /// </summary>
    public static class ServerAPI
    {
        /// <summary>
        /// Calls back with the supported domains, or with null when the request fails.
        /// </summary>
        public static void GetSupportedServicesAsync(Action<List<String>> callback)
        {
            Async.Run(delegate()
            {
                List<String> services = null;

                try
                {
                    services = JsonConvert.DeserializeObject<List<String>>(Get("services"));
                }
                catch (Exception e)
                {
                    new Logger("ServerAPI").WriteLine(String.Format("services: {0}", e.Message));
                }

                callback(services);
            });
        }

        /// <summary>
        /// Calls onInfo with the video a 200 reply describes; otherwise onError with the reply's
        /// "Error" text, or with "" when there is none or the server can't be reached.
        /// </summary>
        public static void GetUrlInfoAsync(String url, Action<VideoObject> onInfo, Action<String> onError)
        {
            Async.Run(delegate()
            {
                VideoObject videoObject = null;
                String error = "";

                try
                {
                    videoObject = JsonConvert.DeserializeObject<VideoObject>(Get("info?url=" + Uri.EscapeDataString(url)));
                }
                catch (Exception e)
                {
                    new Logger("ServerAPI").WriteLine(String.Format("info: {0}", e.Message));

                    error = (e is WebException) ? ReadError(((WebException)e).Response) : "";
                }

                if (videoObject != null)
                {
                    onInfo(videoObject);
                }
                else
                {
                    onError(error);
                }
            });
        }

        private static String Get(String path)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                return client.DownloadString(Settings.Instance.ServerUrl + path);
            }
        }

        private static String ReadError(WebResponse response)
        {
            if (response == null) return "";

            try
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return (String)JObject.Parse(reader.ReadToEnd())["Error"] ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
