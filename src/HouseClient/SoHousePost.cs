/*
 * Drives one property site through its web forms on top of the shared posting base. LoginProc
 * posts the stored credentials. PostHouseData walks a two-page sale or rent form and submits the
 * listing, and the delete methods fetch a removal address. All page work goes through the single
 * curPage field, so FindArea only works while PostHouseData is filling the second page it has just
 * built. GetErrorMessage turns failures into readable text for both login and posting, and results
 * go back to the base through LoginCallback, ItemPostStop or PostNext.
 */
using Openlab.Utils;
using Openlab.Utils.Html;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HouseClient
{
    /// <summary>
    /// Site-specific poster; the base class supplies PostHelper, CurrentHouseData, CurUrl,
    /// GetContextUrl and the result callbacks used here.
    /// </summary>
    public class SoHousePost : HousePostBase
    {
        /// <summary>
        /// Form of the page most recently parsed. LoginProc and each step of PostHouseData replace
        /// it, and FindArea writes into it, so every call on it must follow the page it belongs to.
        /// </summary>
        private HousePostWebPage curPage = null;
        /// <summary>
        /// Prefix for the log entries written by GetErrorMessage, followed by the caller's flag.
        /// </summary>
        private string Tag = "SoHousePost.";
        private string loginUrl = "http://www.so-house.com/reg/";
        private string sellUrl = "http://www.so-house.com/user/chushoulx.php";
        private string rentUrl = "http://www.so-house.com/user/chuzulx.php";

        /// <summary>
        /// Every request and page on this site uses the GB2312 encoding, which is handed to the
        /// base constructor.
        /// </summary>
        public SoHousePost() : base(System.Text.Encoding.GetEncoding("gb2312"))
        {
        }

        /// <summary>
        /// Pulls a readable reason out of a failed response by trying sources in turn and keeping
        /// the first non-empty one. It tries an element with id errormsg, then a div with class
        /// regIgnore, then the text of a script alert in single and then double quotes. Next comes
        /// the whole body if it is short, then an li with class login_check, then the first div's
        /// paragraph or text. If all of these are empty, the shared form-error resource is used.
        /// </summary>
        private string GetErrorMessage(string body, string flag)
        {
            string result = null;
            HtmlDocument htmlDoc = HtmlDocument.Create(body);
            HtmlElement eleErrorMsg = htmlDoc.GetElementById("errormsg");
            if (eleErrorMsg != null)
            {
                result = eleErrorMsg.Text.Trim();
            }

            if (string.IsNullOrEmpty(result))
            {
                foreach (HtmlElement div in htmlDoc.GetElementsByTagName("div"))
                {
                    if (div.CssClass == "regIgnore")
                    {
                        result = div.Text.Trim();
                        break;
                    }
                }
            }

            // The full body is logged on every call, whichever source later supplies the message.
            LogManager.Error(Tag + flag + ":" + body);
            if (string.IsNullOrEmpty(result))
            {
                CrawlHelper.TrySubString(body, "alert('", "'", ref result);
                if (string.IsNullOrEmpty(result))
                {
                    CrawlHelper.TrySubString(body, "alert(\"", "\"", ref result);
                }
                if (string.IsNullOrEmpty(result))
                {
                    // A short body is taken to be a plain message on its own: a 20-character reply
                    // is returned whole, while a 500-character page goes on to the element
                    // searches.
                    if (body.Length < 50)
                    {
                        result = body;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(result))
                        {
                            foreach (HtmlElement li in htmlDoc.GetElementsByTagName("li"))
                            {
                                if (li.CssClass == "login_check")
                                {
                                    result = li.Text;
                                    break;
                                }
                            }
                        }


                        if (string.IsNullOrEmpty(result))
                        {
                            List<HtmlElement> divs = htmlDoc.GetElementsByTagName("div");
                            List<HtmlElement> ps;
                            // Only the first div in the page is examined, because the loop always
                            // breaks after one pass. It uses that div's first p when there is one,
                            // otherwise its whole text with the fixed heading text removed.
                            foreach (HtmlElement div in divs)
                            {
                                ps = div.GetElementsByTagName("p");
                                if (ps.Count > 0)
                                {
                                    result = ps[0].Text.Trim();
                                }
                                else
                                {
                                    result = div.Text.Trim().Replace("系统消息", "");
                                }
                                break;
                            }

                            if (string.IsNullOrEmpty(result))
                            {
                                result = StringResource.FormError;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the login page first so the posted form carries that page's own fields. It fills
        /// in the user name and password as t1 and t2 plus fixed x and y values, and posts the form
        /// to the login action. A reply that links into the user area counts as logged in; any
        /// other reply is reported with the reason from GetErrorMessage.
        /// </summary>
        protected override void LoginProc()
        {
            string body = this.PostHelper.DownloadString(this.loginUrl);
            curPage = HousePostWebPage.Create(body);

            curPage.SetValue("t1", this.CurrentSiteUser.UserName);
            curPage.SetValue("t2", this.CurrentSiteUser.Password);

            curPage.SetValue("x", "1");
            curPage.SetValue("y", "1");

            string url = "http://www.so-house.com/reg/index.php?action=login";
            this.PostHelper.PostForm(url, this.loginUrl, curPage, null, ref body);

            if (body.Contains("../user/"))
            {
                this.LoginCallback(true, string.Empty);
            }
            else
            {
                string errMsg = this.GetErrorMessage(body, "LoginProc:");
                this.LoginCallback(false, errMsg);
            }
        }

        /// <summary>
        /// Property-type code sent as R1 on the first listing page, chosen from the listing's
        /// SubType. An Office listing gives "12"; "10" is used when there is no current listing or
        /// its subtype is none of the five handled.
        /// </summary>
        private string TypeId
        {
            get
            {
                string result = "10";
                if (this.CurrentHouseData != null)
                {
                    if (CurrentHouseData.SubType == HouseDataSubType.House)
                    {
                        result = "11";
                    }
                    else if (CurrentHouseData.SubType == HouseDataSubType.Office)
                    {
                        result = "12";
                    }
                    else if (CurrentHouseData.SubType == HouseDataSubType.Shop)
                    {
                        result = "13";
                    }
                    else if (CurrentHouseData.SubType == HouseDataSubType.Factory)
                    {
                        result = "14";
                    }
                    else if (CurrentHouseData.SubType == HouseDataSubType.Villa)
                    {
                        result = "18";
                    }
                }
                return result;
            }
        }


        /// <summary>
        /// Passes the rent-type page and a piece of text expected on it to the base check.
        /// </summary>
        public override bool CheckLogin()
        {
            return base.CheckLogin("http://www.so-house.com/user/chuzulx.php", "选择物业类型");
        }

        /// <summary>
        /// Posts a listing in two steps. The first page only selects the property type; its reply,
        /// after following any script redirect, should be the detail form, recognised by its title
        /// label. That form is filled from its own field labels, photos are uploaded against the
        /// listing id, and the form is submitted. On success the list page is read to find the new
        /// listing's link and id for ItemPostStop; otherwise PostNext gets the error text.
        /// </summary>
        protected override void PostHouseData()
        {
            // CurUrl picks the sale or rent page and is also the base for resolving every relative
            // address below.
            this.CurUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? this.sellUrl : this.rentUrl;
            string postUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? "chushoulx.php?control=add" : "chuzulx.php?control=add";
            postUrl = GetContextUrl(this.CurUrl, postUrl);

            string body = this.PostHelper.DownloadString(this.CurUrl, this.CurUrl);

            curPage = HousePostWebPage.Create(body);
            // R1 is removed before being set so that the posted value is TypeId alone rather than
            // the page's own options.
            curPage.Remove("R1");
            curPage.SetValue("R1", this.TypeId);

            curPage.SetValue("x", "21");
            curPage.SetValue("y", "33");

            this.PostHelper.PostForm(postUrl, this.CurUrl, curPage, null, ref body);

            string link;
            // The type-selection reply may be a script redirect. Its target is fetched with the
            // post address as the second argument, and that page replaces body.
            if (body.Contains("location.href='"))
            {
                link = null;
                CrawlHelper.TrySubString(body, "location.href='", "'", ref link);
                body = this.PostHelper.DownloadString(GetContextUrl(this.CurUrl, link), postUrl);
            }

            // Without the title label the detail form was not reached, so filling is skipped and
            // the first step's curPage and postUrl are used as they are for the final post.
            if (body.Contains("标题"))
            {
                Dictionary<string, HtmlElement> lis = new Dictionary<string, HtmlElement>();
                curPage = HousePostWebPage.Create(body);

                // The listing number comes from the bh parameter of the address PostHelper loaded
                // last, which is the redirect target when there was one. It feeds both the
                // fallback form action and the photo upload address.
                string id = HouseHelper.Instance.GetUrlParamByName(this.PostHelper.Url, "bh");
                // The form's own action is preferred; only when the page has none is an update
                // address built from the sale or rent script and the id.
                if (!CrawlHelper.TrySubString(body, "action=\"", "\"", ref postUrl))
                {
                    postUrl = this.CurrentHouseData.DataType == HouseDataType.Sale ? "chushou.php?control=update&bh=" : "chuzu.php?control=update&bh=";
                    postUrl += id;
                }
                postUrl = GetContextUrl(this.CurUrl, postUrl);
                string key = null;
                // Labels and inputs sit in alternating li items: an l1 item sets the current label
                // and the next l2 item is stored under it. An l2 before any label is dropped, and
                // a repeated label keeps its last l2.
                foreach (HtmlElement li in curPage.Form.GetElementsByTagName("li"))
                {
                    if (li.CssClass == "l1")
                    {
                        key = li.Text.Trim();
                    }
                    else if (li.CssClass == "l2")
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            lis[key] = li;
                        }
                    }
                }

                List<HtmlElement> elements;
                foreach (var item in lis)
                {
                    key = item.Key;
                    if (key.Contains("标题"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.Title);
                    }
                    else if (key.Contains("小区名称"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.AreaName);

                        // Called right after the estate name is set, because it writes area1,
                        // area2 and tfadd into curPage, which must already be this detail form.
                        this.FindArea();
                    }
                    else if (key.Contains("商铺类型"))
                    {
                        elements = item.Value.GetElementsByTagName("select");
                        curPage.SetSelectByText(elements[0], CurrentHouseData.ShopData.Type, 1);
                        curPage.SetSelectByText(elements[1], CurrentHouseData.ShopData.ShopType, 1);
                    }
                    else if (key.Contains("类型/级别"))
                    {
                        elements = item.Value.GetElementsByTagName("select");
                        curPage.SetSelectByText(elements[0], this.CurrentHouseData.OfficeData.Type, 1);
                        curPage.SetSelectByText(elements[1], this.CurrentHouseData.OfficeData.PropertyGrade, 1);
                    }
                    else if (key.Contains("物业费"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.PropFee.ToString());
                    }
                    else if (key.Contains("地上层数"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (key.Contains("楼层"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.HouseFloor.ProFloor.ToString());
                        curPage.SetFieldValue(elements[1], this.CurrentHouseData.HouseFloor.FloorNum.ToString());
                    }
                    else if (key.Contains("花园面积") || key.Contains("地下室面积"))
                    {
                        // Garden and basement area labels would also match the general area test
                        // below, so this branch must come first. It skips them and leaves them as
                        // the page filled them.
                        continue;
                    }
                    else if (key.Contains("面积"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.BuildArea.ToString());
                    }
                    else if (key.Contains("租金"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (key.Contains("售价"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.Price.ToString());
                    }
                    else if (key.Contains("产权"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.CurrentHouseData.Privilege);
                    }
                    else if (key.Contains("描述"))
                    {
                        elements = item.Value.GetElementsByTagName("textarea");
                        curPage.SetFieldValue(elements[0], CurrentHouseData.Content);
                    }
                    else if (key.Contains("联系号码"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.MobileNo);
                    }
                    else if (key.Contains("人"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        curPage.SetFieldValue(elements[0], this.DisplayName);
                    }
                    else if (key.Contains("户型结构"))
                    {
                        elements = item.Value.GetElementsByTagName("input");
                        var hType = this.CurrentHouseData.HouseType;
                        curPage.SetFieldValue(elements[0], hType.RoomCount.ToString());
                        curPage.SetFieldValue(elements[1], hType.OfficeCount.ToString());
                        curPage.SetFieldValue(elements[2], hType.ToiletCount.ToString());
                        curPage.SetFieldValue(elements[3], hType.CookroomCount.ToString());
                        curPage.SetFieldValue(elements[4], hType.BalconyCount.ToString());
                    }
                    else if (key.Contains("房屋情况"))
                    {
                        elements = item.Value.GetElementsByTagName("select");
                        curPage.SetSelectByText(elements[0],
                            this.CurrentHouseData.ShortGanjiFitmentType, 1);
                        curPage.SetSelectByText(elements[1],
                                this.CurrentHouseData.ShortHouseOri, 1);
                        curPage.SetFieldValue(elements[2], this.CurrentHouseData.HouseAge.ToString());
                    }
                }

                // The tsv hidden field is a list wrapped in xcf markers: "xcf9xcf" when
                // IsOverFiveYear is set, otherwise just "xcf".
                string tsv = this.CurrentHouseData.IsOverFiveYear ? "9" : "";
                string tsvValue = "xcf";
                if (!string.IsNullOrEmpty(tsv))
                {
                    tsvValue += tsv + "xcf";
                }

                // Both hidden fields are removed before being set so that each is posted once with
                // the built value.
                curPage.Remove("tsv");
                curPage.Remove("pzv");
                curPage.SetValue("tsv", tsvValue);
                var fd = curPage.GetFieldByName("Cpz");
                // Marks the Cpz checkboxes from RentData.HouseHave through the first Cpz field.
                // The loop below then joins every checked value in the same marker format, so
                // checked values a and b give "xcfaxcfbxcf".
                curPage.SelectedCheckboxByNextText(fd.Ele, this.CurrentHouseData.RentData.HouseHave, false);
                string pzvValue = "xcf";
                foreach (var item in curPage.GetFieldsByName("Cpz"))
                {
                    if (item.Checked)
                    {
                        pzvValue += item.FieldValue + "xcf";
                    }
                }
                curPage.SetValue("pzv", pzvValue);

                string dealType = this.CurrentHouseData.DataType == HouseDataType.Sale ? "出售" : "出租";
                string uploadUrl = "http://www.so-house.com/user/tpupload.php?tpbh=&action=update&bh="
                    + id + "&ty1=" + dealType;

                // At most the first six photos are sent; for example, nine images upload only the
                // first six, as inp1 to inp6.
                List<HouseImage> imgs = this.CurrentHouseData.AllImages;
                if (imgs.Count > 6)
                {
                    imgs = imgs.GetRange(0, 6);
                }
                int index = 1;
                foreach (HouseImage img in imgs)
                {
                    Dictionary<string, string> submitkey = new Dictionary<string, string>();
                    submitkey["jvs"] = "upload";
                    // Each photo is posted separately to this listing's upload address before the
                    // form is submitted. The file field is named inp plus the photo's 1-based
                    // position, and jvs is set to upload.
                    string rtnUrl = this.UploadImage(img, submitkey, null, uploadUrl,
                        this.CurUrl, "inp" + index.ToString(), "image/jpeg");
                    index++;
                }

                // content is set directly by name, in addition to the description textarea filled
                // above.
                curPage.SetValue(
                    "content",
                    this.CurrentHouseData.Content);
            }

            // The final submit sends fixed x and y values and resolves postUrl against CurUrl
            // again, which also covers the path where the detail form was never reached.
            curPage.SetValue("x", "1");
            curPage.SetValue("y", "1");
            postUrl = GetContextUrl(this.CurUrl, postUrl);

            this.PostHelper.PostForm(postUrl, this.CurUrl, curPage, null, ref body);

            // Success is judged only from the reply text: either a success word or a script that
            // sends the browser to list.php.
            if (body.Contains("成功") || body.Contains("list.php';</script>"))
            {
                string url = string.Empty;
                string id = string.Empty;

                link = null;
                // When the reply redirects, the target list page is loaded and the first link
                // containing view and ending in .html is taken as the new listing. Its id is the
                // text between view and the next dot, so a link ending in view123.html gives 123.
                // With no redirect or no such link, url and id stay empty, but the post is still
                // reported as successful.
                if (CrawlHelper.TrySubString(body, "location.href='", "'", ref link))
                {
                    link = GetContextUrl(this.CurUrl, link);

                    body = this.PostHelper.DownloadString(link, link);

                    var doc = HtmlDocument.Create(body);
                    foreach (HtmlElement e in doc.GetElementsByTagName("a"))
                    {
                        var href = e.GetAttributeString("href", string.Empty);
                        if (href.Contains("view") && href.EndsWith(".html"))
                        {
                            url = GetContextUrl(link, href);
                            CrawlHelper.TrySubString(url, "view", ".",
                                ref id);
                            break;
                        }
                    }
                }

                this.ItemPostStop(HousePostStatus.Create(true, url, id));
            }
            else
            {
                // The reason is logged under the PostHouseData flag and passed on to PostNext.
                var errMsg = this.GetErrorMessage(body, "PostHouseData:");
                this.PostNext(errMsg);
            }
        }


        /// <summary>
        /// Builds a site-relative delete address from CurDataRefId on the sale or rent list script
        /// and fetches it. The reply is not checked, so the method always returns true.
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            this.CurUrl = (this.CurrentHouseData.DataType == HouseDataType.Sale) ?
                ("/user/chushoulist.php?bh=" + CurDataRefId + "&control=del") :
                ("/user/chuzulist.php?bh=" + CurDataRefId + "&control=del");

            this.PostHelper.DownloadString(this.CurUrl, this.CurUrl);

            return true;
        }

        /// <summary>
        /// Always reports the deletion as successful with an empty link and id, whatever the site
        /// replied.
        /// </summary>
        protected override void DeleteHouseData()
        {
            RemoteDeleteHouseData();
            this.ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
        }


        /// <summary>
        /// Fills the estate fields of curPage. It queries the site's estate lookup with AreaName
        /// and reads each div whose onclick starts with onc as a call whose arguments are name,
        /// area1, area2 and address. The first div whose name equals AreaName exactly sets those
        /// fields. Otherwise area1 is chosen by the Wymc text, with one area1 value also forcing a
        /// fixed area2, and tfadd gets the listing's own address. Returns whether the lookup
        /// matched.
        /// </summary>
        private bool FindArea()
        {
            string body = this.PostHelper.DownloadString(@"http://www.so-house.com/user/xq.php?key=" + System.Web.HttpUtility.UrlEncode(this.CurrentHouseData.AreaName, System.Text.Encoding.GetEncoding("gb2312")));
            var html = HtmlDocument.Create(body);

            bool matched = false;
            string onClick, key;
            string[] sArr;
            foreach (HtmlElement ele in html.GetElementsByTagName("div"))
            {
                onClick = ele.GetAttributeString("onclick", string.Empty);
                if (string.IsNullOrEmpty(onClick) || !onClick.StartsWith("onc"))
                {
                    continue;
                }

                key = null;
                if (CrawlHelper.TrySubString2(onClick, "(", ")", ref key))
                {
                    // Quotes are stripped and the arguments are split into at most four parts, so
                    // commas inside the address stay in the last part; for example, 'A','1','2','X
                    // road, 5' gives A, 1, 2 and X road, 5.
                    sArr = key.Replace("'", "").Split(new char[] { ',' }, 4);
                    if (sArr[0] == this.CurrentHouseData.AreaName)
                    {
                        matched = true;
                        this.curPage.SetValue("area1", sArr[1]);
                        this.curPage.SetValue("area2", sArr[2]);
                        this.curPage.SetValue("tfadd", sArr[3]);
                        break;
                    }
                }
            }

            if (!matched)
            {
                var eleArea1 = this.curPage.GetFieldByName("area1");
                this.curPage.SetSelectByText(eleArea1.Ele, this.CurrentHouseData.Wymc, 0);
                if (eleArea1.FieldValue == "213")
                {
                    this.curPage.SetValue("area2", "214");
                }
                this.curPage.SetValue("tfadd", this.CurrentHouseData.Address);
            }

            return matched;
        }

    }
}
