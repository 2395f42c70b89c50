/*
 * Posts a sale or rent listing by filling and submitting a GBK-encoded HTML form, with no login
 * step. PostHouseData waits two minutes, downloads the form page for the deal type into curPage
 * and fills it row by row by matching each row's label text. If the form has a dcheckcode field,
 * the user is shown a code image and the typed code comes back through InputImageCodeCallback;
 * otherwise the form is sent at once. SubmitPost reads the reply and ends the item, advances it
 * with an error message, or reports a wrong code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Openlab.Utils.Html;
using System.Drawing;
using System.Threading;
using System.Text.RegularExpressions;

namespace HouseClient
{
    public class TlxxwPost : HousePostBase
    {
        private string Tag = "TlxxwPost.";

        public TlxxwPost()
            : base(Encoding.GetEncoding("gbk"))
        {
        }

        #region Override Method
        /// <summary>
        /// Always succeeds at once, because no account is used on this site.
        /// </summary>
        protected override void LoginProc()
        {
            LoginCallback(true, string.Empty);
        }

        #endregion

        string sellUrl = "http://www.tlxxw.com/gqxx/fabus.asp?dTwoFL=出售房屋&fa=1";
        string rentUrl = @"http://www.tlxxw.com/gqxx/fabus.asp?dTwoFL=出租房屋&fa=1";
        /// <summary>
        /// The filled form is kept between PostHouseData and SubmitPost, so a code entered later is
        /// posted into the same page.
        /// </summary>
        HousePostWebPage curPage = null;
        #region Posting
        public override Image ReGetImageCode()
        {
            string checkCodeUrl = @"http://www.tlxxw.com/inc/checkcode.asp";
            return PostHelper.GetImage(checkCodeUrl, checkCodeUrl, null);
        }

        /// <summary>
        /// Calls the callback on the current thread with a freshly fetched image.
        /// </summary>
        public override void ReGetImageCode(Action<Image> callback)
        {
            callback(ReGetImageCode());
        }

        /// <summary>
        /// Stores the caller's handler before submitting; SubmitPost calls it with the outcome and
        /// then clears it.
        /// </summary>
        public override void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            this.InputImageCodeCallbackHandler = callback;
            SubmitPost(imageCode);
        }

        protected override void PostHouseData()
        {
            Thread.Sleep(2 * 60 * 1000);
            CurUrl = CurrentHouseData.DataType == HouseDataType.Sell ? sellUrl : rentUrl;
            string s = PostHelper.DownloadString(CurUrl, CurUrl);
            curPage = HousePostWebPage.Create(s);
            // Each row is tested against the labels in this order, and only the first label found
            // in its text is handled.
            foreach (HtmlElement tr in curPage.Form.GetElementsByTagName("tr"))
            {
                string innerText = tr.Text;
                if (innerText.Contains("信息标题："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SetFieldValue(list[0], CurrentHouseData.Title);
                }
                else if (innerText.Contains("信息内容："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("textarea");
                    // br and p become CRLF, closing p is dropped, the text goes through
                    // GetInnerText, and the result is cut with CrawlHelper.SubString to 500.
                    Regex reg = new Regex("<br>|<p>", RegexOptions.IgnoreCase);
                    string s1 = reg.Replace(CurrentHouseData.Content, "\r\n");
                    Regex reg1 = new Regex("</p>", RegexOptions.IgnoreCase);
                    s1 = reg1.Replace(s1, string.Empty);
                    s1 = HouseHelper.Instance.GetInnerText(s1).Trim();
                    
                    curPage.SetFieldValue(list[0], CrawlHelper.SubString(s1, 500));
                }
                else if (innerText.Contains("联系电话："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SetFieldValue(list[0], MobileNo);
                }
                else if (innerText.Contains("地点范围："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    // Picks the radio whose following text matches Wymc.
                    curPage.SelectRadioByNextText(list[0], CurrentHouseData.Wymc, 0);
                }
                else if (innerText.Contains("联系人："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SetFieldValue(list[0], DisplayName);
                }
                else if (innerText.Contains("是否中介："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SelectRadioByNextText(list[0], "是", 0);
                }
                else if (innerText.Contains("户型："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    // The four inputs take the room, office, toilet and cookroom counts in that
                    // order.
                    HouseType hType = CurrentHouseData.HouseType;
                    curPage.SetFieldValue(list[0], hType.RoomCount.ToString());
                    curPage.SetFieldValue(list[1], hType.OfficeCount.ToString());
                    curPage.SetFieldValue(list[2], hType.ToiletCount.ToString());
                    curPage.SetFieldValue(list[3], hType.CookroomCount.ToString());
                }
                else if (innerText.Contains("三通情况") || innerText.Contains("重要设施："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SelectedCheckboxByNextText(list[0], CurrentHouseData.RentData.HouseHave);
                }
                else if (innerText.Contains("装修情况："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    string fitment = CurrentHouseData.ShortGanjiFitmentType;
                    // Maps the short fitment codes to the site's labels; any other value is passed
                    // through unchanged.
                    switch (fitment)
                    {
                        case "毛":
                            fitment = "没有";
                            break;
                        case "中":
                            fitment = "简单";
                            break;
                        case "精":
                            fitment = "豪华";
                            break;
                    }
                    curPage.SelectRadioByNextText(list[0], fitment, 0);
                }
                else if (innerText.Contains("家具情况："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    // Furniture is always given as 简单家具.
                    curPage.SelectRadioByNextText(list[0], "简单家具", 1);
                }
                else if (innerText.Contains("详细地址："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SetFieldValue(list[0], CurrentHouseData.Address);
                }
                else if (innerText.Contains("楼层："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    curPage.SetFieldValue(list[0], CurrentHouseData.HouseFloor.ProFloor.ToString());
                }
                else if (innerText.Contains("面积："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    // Area is truncated to a whole number, e.g. 89.7 becomes 89.
                    curPage.SetFieldValue(list[0], ((int)CurrentHouseData.BuildArea).ToString());
                }
                else if (innerText.Contains("价格："))
                {
                    List<HtmlElement> list = tr.GetElementsByTagName("input");
                    // Sale prices are multiplied by 10000 and truncated, e.g. 85.5 gives 855000;
                    // rent is only truncated.
                    if (CurrentHouseData.DataType == HouseDataType.Sell)
                    {
                        curPage.SetFieldValue(list[0], ((int)(CurrentHouseData.Price * 10000)).ToString());
                    }
                    else
                    {
                        curPage.SetFieldValue(list[0], ((int)CurrentHouseData.Price).ToString());
                    }

                }
            }

            // A dcheckcode field means the post needs a typed code, so the flow pauses here until
            // InputImageCodeCallback calls SubmitPost.
            TextField code = curPage.GetFieldByName("dcheckcode");
            if (code != null)
            {
                UserInputImageCode(new InputImageCodeArgs(this, ReGetImageCode(), "请输入发布验证码"));
            }
            else
            {
                SubmitPost(string.Empty);
            }
        }
        #endregion

        /// <summary>
        /// Posts curPage to the form's action URL resolved against CurUrl, then classifies the
        /// reply by its text.
        /// </summary>
        private void SubmitPost(string imgCode)
        {
            if (!string.IsNullOrEmpty(imgCode))
            {
                curPage.SetValue("dcheckcode", imgCode);
            }
            string url = curPage.Form.GetAttributeString("action", string.Empty);
            url = GetContextUrl(CurUrl, url);
            string reply = null;
            PostHelper.PostForm(url, curPage, ref reply);

            // A reply containing 成功 or 网站审核 counts as success; the url and ad id stay null.
            if (reply.Contains("成功") || reply.Contains("网站审核"))
            {
                if (InputImageCodeCallbackHandler != null)
                {
                    InputImageCodeCallbackHandler(true, string.Empty);
                    InputImageCodeCallbackHandler = null;
                }
                ItemPostStop(HousePostStatus.Create(true, null, null));
            }
            else
            {
                string msg = null;
                // The message is taken from the first alert('...') in the reply and stays null if
                // there is none.
                CrawlHelper.TrySubString(reply, "alert('", "'", ref msg);
                // A code error with a waiting handler calls it with false and does not call
                // PostNext, so the item is not advanced and curPage stays filled.
                if (reply.Contains("验证码") && InputImageCodeCallbackHandler != null)
                {
                    InputImageCodeCallbackHandler(false, "验证码错误");
                    InputImageCodeCallbackHandler = null;
                }
                else
                {
                    // Any other failure reports the code step as accepted, then advances the item
                    // with the alert text.
                    if (InputImageCodeCallbackHandler != null)
                    {
                        InputImageCodeCallbackHandler(true, string.Empty);
                        InputImageCodeCallbackHandler = null;
                    }
                    PostNext(msg);
                }
            }
        }
    }
}
