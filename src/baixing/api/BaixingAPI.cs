/*
 * The shared client of the classifieds API. execute posts a method name, its JSON arguments and
 * the user's token to the one API address and returns the reply text, or an empty string when
 * the request fails, which callers read as a network problem.
 */
using System;
using System.Net;
using System.Text;

namespace baixing.api
{
    public class BaixingAPI
    {
        private const string apiUrl = "http://www.baixing.com/api/";
        private static BaixingAPI instance;
        private static readonly object sync = new object();
        private string apiKey;

        private BaixingAPI(string _apiKey)
        {
            apiKey = _apiKey;
        }

        /// <summary>
        /// The key given to the first call is kept; callers pass an empty one.
        /// </summary>
        public static BaixingAPI getInstance(string apiKey)
        {
            lock (sync)
            {
                if (instance == null)
                {
                    instance = new BaixingAPI(apiKey);
                }
                return instance;
            }
        }

        public string execute(string method, string jsonArgs, string token)
        {
            string body = "method=" + Uri.EscapeDataString(method)
                + "&args=" + Uri.EscapeDataString(jsonArgs ?? string.Empty)
                + "&token=" + Uri.EscapeDataString(token ?? string.Empty)
                + "&api_key=" + Uri.EscapeDataString(apiKey ?? string.Empty);
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    return client.UploadString(apiUrl, body);
                }
            }
            catch (WebException)
            {
                return string.Empty;
            }
        }
    }
}
