/*
 * A parsed HTML page, handed on to HtmlAgilityPack. The posters look elements up by id and by tag
 * name; both searches cover the whole page.
 */
using System.Collections.Generic;

namespace Openlab.Utils.Html
{
    public class HtmlDocument
    {
        private HtmlAgilityPack.HtmlDocument doc;

        private HtmlDocument(HtmlAgilityPack.HtmlDocument doc)
        {
            this.doc = doc;
        }

        public static HtmlDocument Create(string html)
        {
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument(doc);
        }

        /// <summary>
        /// Null when the page has no element with that id.
        /// </summary>
        public HtmlElement GetElementById(string id)
        {
            HtmlAgilityPack.HtmlNode node = doc.GetElementbyId(id);
            return node == null ? null : new HtmlElement(node);
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            return new HtmlElement(doc.DocumentNode).GetElementsByTagName(tagName);
        }
    }
}
