/*
 * Shared helpers for page text and addresses.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace HouseClient
{
    public class HouseHelper
    {
        public static readonly HouseHelper Instance = new HouseHelper();

        private HouseHelper()
        {
        }

        /// <summary>
        /// The text of an HTML fragment: tags dropped, entities decoded.
        /// </summary>
        public string GetInnerText(string html)
        {
            return HttpUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
        }

        /// <summary>
        /// The value of one query parameter of an address, or null when it has none.
        /// </summary>
        public string GetUrlParamByName(string url, string name)
        {
            return HttpUtility.ParseQueryString(new Uri(url).Query)[name];
        }
    }
}
