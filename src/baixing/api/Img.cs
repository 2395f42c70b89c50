/*
 * Wraps the classifieds service's image-configuration call. getConfig obtains the shared API
 * client through getInstance with an empty argument, runs the Img.getConfig method and returns the
 * raw result string unparsed. The private constructor means the class is used only through its
 * static members.
 */
using System;
using System.Collections.Generic;

namespace baixing.api
{
    public class Img
    {
        //cache fileKey
        private static string fileKey = String.Empty;
        //cache query params
        private static Dictionary<string, string> otherParam = new Dictionary<string, string>();
        //filekey server
        private static string serverUrl;

        private Img()
        {
        }

        #region api
        /** 
         * Img.getConfig 
         * @link http://baixing.jira.com/wiki/display/PUB/Img.getConfig 
         * @param none
         * @return 1;fileserver=xxxxxx;filekey=xxxxx
         */
        public static string getConfig()
        {
            BaixingAPI api = BaixingAPI.getInstance("");
            return api.execute("Img.getConfig", "", "");
        }
        #endregion
    }
}
