/*
 * One element of an HtmlDocument. Text is the element's inner text with entities decoded, and
 * GetElementsByTagName searches all its descendants in document order.
 */
using System.Collections.Generic;
using HtmlAgilityPack;

namespace Openlab.Utils.Html
{
    public class HtmlElement
    {
        internal HtmlNode Node { get; private set; }

        internal HtmlElement(HtmlNode node)
        {
            Node = node;
        }

        public string Text
        {
            get { return HtmlEntity.DeEntitize(Node.InnerText); }
        }

        public string CssClass
        {
            get { return GetAttributeString("class", string.Empty); }
        }

        public string GetAttributeString(string name, string defaultValue)
        {
            return HtmlEntity.DeEntitize(Node.GetAttributeValue(name, defaultValue));
        }

        public List<HtmlElement> GetElementsByTagName(string tagName)
        {
            List<HtmlElement> result = new List<HtmlElement>();
            foreach (HtmlNode node in Node.Descendants(tagName.ToLowerInvariant()))
            {
                result.Add(new HtmlElement(node));
            }
            return result;
        }
    }
}
