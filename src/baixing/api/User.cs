/*
 * Static and instance wrappers around BaixingAPI.execute. Each one builds an argument dictionary,
 * serialises it with BxUtil.Dictionary2Json and passes a method name. Static calls pass an empty
 * token, while instance calls pass the token given to the constructor, so authenticated calls need
 * a User built from a token string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace baixing.api
{
    public class User
    {
        private string token;
        public string Token
        {
            set { token = value; }
            get { return token; }
        }

        /// <summary>
        /// Private, so every instance is created with a token.
        /// </summary>
        private User()
        {
        }

        public User(string _token)
        {
            token = _token;
        }

        public static string code(string mobileNo)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["mobile"] = mobileNo;
            string jsonArgs = BxUtil.Dictionary2Json(data);
            return client.execute("User.sendMobileCode", jsonArgs, string.Empty);
        }

        /// <summary>
        /// Returns the raw JSON reply; the caller must cut the token out of it.
        /// </summary>
        public static string getToken(string userName, string password)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["identity"] = userName;
            data["password"] = password;
            return client.execute("User.getToken",  BxUtil.Dictionary2Json(data), string.Empty);
        }

        /// <summary>
        /// Calls the same method as code, but returns the reply deserialised instead of as raw
        /// text.
        /// </summary>
        public static object sendMobileCode(string mobile)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> args = new Dictionary<string, object>(){ {"mobile", mobile} };
            string res = client.execute("User.sendMobileCode", BxUtil.Dictionary2Json(args), "");
            return JsonConvert.DeserializeObject(res);
        }

        public static object auth(string mobile, string code)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> args = new Dictionary<string, object>() { { "mobile", mobile}, {"mobile_code" , code} };
            string res = client.execute("User.auth", BxUtil.Dictionary2Json(args), "");
            return JsonConvert.DeserializeObject(res);
        }

        public object getCurrentUser()
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            string res = client.execute("User.getCurrentUser", "", token);
            return JsonConvert.DeserializeObject(res);
        }

        /// <summary>
        /// Asks Ad.meta for the field list of a category key.
        /// </summary>
        public string GetFields(string catId)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>() { { "categoryId", catId }};
            return client.execute("Ad.meta", BxUtil.Dictionary2Json(data), token);
        }

        /// <summary>
        /// The defaults are from 0, size 30 and adStatus 0; the reply is returned deserialised.
        /// </summary>
        public object getMyAds(int from = 0, int size = 30, int adStatus = 0)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> args = new Dictionary<string, object>() { { "from", from }, { "size", size }, { "adStatus", adStatus } };
            string json = BxUtil.Dictionary2Json(args);
            string res = client.execute("User.getMyAds", json, token);
            return JsonConvert.DeserializeObject(res);
        }
    }
}
