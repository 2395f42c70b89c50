/*
 * The form of a site's page as the posters fill it. Create reads the first form's named inputs,
 * selects and textareas with the values the page gives them; the posters then change them by
 * name, by element, by option text or by the text that follows a radio or checkbox. A form post
 * sends every field with its current value, radios and checkboxes only when checked.
 */
using System.Collections.Generic;
using System.Text;
using HtmlAgilityPack;
using Openlab.Utils.Html;

namespace HouseClient
{
    public class TextField
    {
        /// <summary>
        /// The page's element; null for a field the poster added.
        /// </summary>
        public HtmlElement Ele { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>
        /// An input's type, or select or textarea.
        /// </summary>
        public string Type { get; internal set; }
        public string FieldValue { get; set; }
        public bool Checked { get; set; }
    }

    public class HousePostWebPage
    {
        private List<TextField> fields = new List<TextField>();

        /// <summary>
        /// The page's first form; null when the page has none.
        /// </summary>
        public HtmlElement Form { get; private set; }

        public static HousePostWebPage Create(string html)
        {
            HousePostWebPage page = new HousePostWebPage();
            List<HtmlElement> forms = Openlab.Utils.Html.HtmlDocument.Create(html).GetElementsByTagName("form");
            if (forms.Count == 0)
            {
                return page;
            }
            page.Form = forms[0];
            foreach (HtmlNode node in page.Form.Node.Descendants())
            {
                string name = node.GetAttributeValue("name", string.Empty);
                if (name.Length == 0 || (node.Name != "input" && node.Name != "select" && node.Name != "textarea"))
                {
                    continue;
                }
                HtmlElement ele = new HtmlElement(node);
                TextField field = new TextField { Ele = ele, Name = name, Type = node.Name };
                if (node.Name == "input")
                {
                    field.Type = ele.GetAttributeString("type", "text").ToLowerInvariant();
                    bool box = field.Type == "radio" || field.Type == "checkbox";
                    field.FieldValue = ele.GetAttributeString("value", box ? "on" : string.Empty);
                    field.Checked = node.Attributes["checked"] != null;
                }
                else if (node.Name == "select")
                {
                    List<HtmlElement> options = ele.GetElementsByTagName("option");
                    HtmlElement selected = options.Find(o => o.Node.Attributes["selected"] != null);
                    if (selected == null && options.Count > 0)
                    {
                        selected = options[0];
                    }
                    field.FieldValue = selected == null ? string.Empty : OptionValue(selected);
                }
                else
                {
                    field.FieldValue = ele.Text;
                }
                page.fields.Add(field);
            }
            return page;
        }

        public TextField GetFieldByName(string name)
        {
            return fields.Find(f => f.Name == name);
        }

        public List<TextField> GetFieldsByName(string name)
        {
            return fields.FindAll(f => f.Name == name);
        }

        /// <summary>
        /// Sets the first field of that name, adding a hidden one when the page has none.
        /// </summary>
        public void SetValue(string name, string value)
        {
            TextField field = GetFieldByName(name);
            if (field == null)
            {
                field = new TextField { Name = name, Type = "hidden" };
                fields.Add(field);
            }
            field.FieldValue = value;
            field.Checked = true;
        }

        public void Remove(string name)
        {
            fields.RemoveAll(f => f.Name == name);
        }

        public void SetFieldValue(HtmlElement ele, string value)
        {
            TextField field = FindField(ele);
            if (field != null)
            {
                field.FieldValue = value;
                field.Checked = true;
            }
        }

        /// <summary>
        /// Chooses the option whose text holds text, else the one at defIndex.
        /// </summary>
        public void SetSelectByText(HtmlElement select, string text, int defIndex)
        {
            TextField field = FindField(select);
            List<HtmlElement> options = select.GetElementsByTagName("option");
            HtmlElement chosen = options.Find(o => CrawlHelper.ContainsString(o.Text, text));
            if (chosen == null && defIndex >= 0 && defIndex < options.Count)
            {
                chosen = options[defIndex];
            }
            if (field != null && chosen != null)
            {
                field.FieldValue = OptionValue(chosen);
            }
        }

        /// <summary>
        /// Checks the radio of that radio's name whose following text holds text, else the one at
        /// defIndex, and unchecks the others.
        /// </summary>
        public void SelectRadioByNextText(HtmlElement radio, string text, int defIndex)
        {
            List<TextField> group = GetGroup(radio);
            TextField chosen = group.Find(f => CrawlHelper.ContainsString(NextText(f.Ele), text));
            if (chosen == null && defIndex >= 0 && defIndex < group.Count)
            {
                chosen = group[defIndex];
            }
            if (chosen != null)
            {
                group.ForEach(f => f.Checked = f == chosen);
            }
        }

        /// <summary>
        /// Checks each checkbox of that checkbox's name whose following text holds one of texts.
        /// The others keep what the page gave them when keepChecked is set, else are unchecked.
        /// </summary>
        public void SelectedCheckboxByNextText(HtmlElement checkbox, List<string> texts, bool keepChecked = true)
        {
            foreach (TextField f in GetGroup(checkbox))
            {
                string next = NextText(f.Ele);
                f.Checked = texts.Exists(t => CrawlHelper.ContainsString(next, t)) || (keepChecked && f.Checked);
            }
        }

        /// <summary>
        /// The name and value of every field a form post sends.
        /// </summary>
        internal List<KeyValuePair<string, string>> GetPostFields()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (TextField f in fields)
            {
                if ((f.Type != "radio" && f.Type != "checkbox") || f.Checked)
                {
                    result.Add(new KeyValuePair<string, string>(f.Name, f.FieldValue ?? string.Empty));
                }
            }
            return result;
        }

        private TextField FindField(HtmlElement ele)
        {
            return fields.Find(f => f.Ele != null && f.Ele.Node == ele.Node);
        }

        private List<TextField> GetGroup(HtmlElement ele)
        {
            TextField field = FindField(ele);
            return field == null ? new List<TextField>() : fields.FindAll(f => f.Name == field.Name && f.Type == field.Type);
        }

        private static string OptionValue(HtmlElement option)
        {
            return option.GetAttributeString("value", null) ?? option.Text.Trim();
        }

        /// <summary>
        /// The text after an element, up to the next input.
        /// </summary>
        private static string NextText(HtmlElement ele)
        {
            StringBuilder sb = new StringBuilder();
            for (HtmlNode n = ele.Node.NextSibling; n != null && n.Name != "input"; n = n.NextSibling)
            {
                sb.Append(n.InnerText);
            }
            return HtmlEntity.DeEntitize(sb.ToString()).Trim();
        }
    }
}
