/*
 * Inserts and deletes ads with the token of the User it is built from; replies are returned as
 * raw text.
 */
using System.Collections.Generic;

namespace baixing.api
{
    public class Ad
    {
        private User user;

        public Ad(User _user)
        {
            user = _user;
        }

        /// <summary>
        /// fields are keyed by the names Ad.meta gives for the category.
        /// </summary>
        public string insert(Dictionary<string, object> fields, string cityEnglishName, string categoryKey)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                { "categoryId", categoryKey }, { "cityEnglishName", cityEnglishName }, { "fields", fields }
            };
            return client.execute("Ad.insert", BxUtil.Dictionary2Json(data), user.Token);
        }

        public string delete(string adId)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>() { { "adId", adId } };
            return client.execute("Ad.delete", BxUtil.Dictionary2Json(data), user.Token);
        }
    }
}
