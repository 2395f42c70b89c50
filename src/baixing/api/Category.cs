/*
 * Wraps the category list call; the reply is returned as raw text.
 */
namespace baixing.api
{
    public class Category
    {
        private Category()
        {
        }

        public static string all()
        {
            BaixingAPI client = BaixingAPI.getInstance("");
            return client.execute("Category.all", "", string.Empty);
        }
    }
}
