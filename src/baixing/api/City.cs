/*
 * Wraps the city list and a city's district tree; replies are returned as raw text.
 */
using System.Collections.Generic;

namespace baixing.api
{
    public class City
    {
        private City()
        {
        }

        public static string all()
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            return client.execute("City.all", "", string.Empty);
        }

        public static string areas(string cityId)
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            Dictionary<string, object> data = new Dictionary<string, object>() { { "cityId", cityId } };
            return client.execute("City.areas", BxUtil.Dictionary2Json(data), string.Empty);
        }
    }
}
