/*
 * Posts and deletes property listings through the baixing.api wrappers instead of filling web
 * forms. LoginProc must run first: it turns the account into a token-holding User, resolves the
 * agent's city to a numeric cityId and to the englishName kept in CityId, and loads that city's
 * district tree into AreaInfos. PostHouseData then maps the listing's subtype and deal type to a
 * category key and asks the server which fields that category has. It fills a dictionary keyed by
 * those field names, uploads up to five photos and inserts the ad. Outcomes reach the base class
 * through LoginCallback, ItemPostStop and PostNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using baixing.api;
using Openlab.Utils.Html;
using System.Threading;
using System.Text.RegularExpressions;

namespace HouseClient
{
    public class BaiXingApiPost : HousePostBase
    {

        /// <summary>
        /// Node of the district tree returned by City.areas; Parse builds it recursively from the
        /// decoded JSON.
        /// </summary>
        public class AreaInfo
        {
            /// <summary>
            /// Sub-districts; stays null when the JSON node has no children key, so callers check
            /// for null before counting.
            /// </summary>
            public List<AreaInfo> Childs;
            public string Name;
            public string Id;
            /// <summary>
            /// Holds the node's englishName.
            /// </summary>
            public string Value;

            /// <summary>
            /// Reads name, id and englishName, then recurses into children. A two-level reply
            /// therefore gives top areas whose Childs hold leaf nodes with Childs null.
            /// </summary>
            public static AreaInfo Parse(Hashtable ht)
            {
                AreaInfo r = new AreaInfo();
                r.Name = ht["name"].ToString();
                r.Id = ht["id"].ToString();
                r.Value = ht["englishName"].ToString();
                if (ht.ContainsKey("children"))
                {
                    r.Childs = new List<AreaInfo>();
                    ArrayList childs = ht["children"] as ArrayList;
                    foreach (object child in childs)
                    {
                        Hashtable cht = child as Hashtable;
                        AreaInfo subarea = Parse(cht);
                        r.Childs.Add(subarea);
                    }
                }

                return r;
            }
        }

        /// <summary>
        /// District tree for the resolved city. It is filled at the end of a successful login and
        /// searched by PostHouseData to pick the 地区 id.
        /// </summary>
        private List<AreaInfo> AreaInfos;
        /// <summary>
        /// Numeric city id from City.all, passed to City.areas; if it is still null or empty after
        /// the search, LoginProc reports a failed login.
        /// </summary>
        private string cityId = null;
        private int innerCount = 0;
        private Dictionary<string, string> ajaxHeader = new Dictionary<string, string>();
        /// <summary>
        /// Token holder for every authenticated call; it stays null when the token could not be cut
        /// from the login reply.
        /// </summary>
        private User _user = null;
        private Dictionary<string, string> dictCategory = new Dictionary<string, string>();
        /// <summary>
        /// Set when the agent's CityArea is one of the four districts searched as a city of its
        /// own. PostHouseData then matches districts by CommName instead of Wymc.
        /// </summary>
        private bool isSubArea = false;
        /// <summary>
        /// Raw reply of the last delete, kept so DeleteHouseData can hand it to PostNext.
        /// </summary>
        private string delError = string.Empty;
        #region constructor
        public BaiXingApiPost()
            : base(Encoding.UTF8)
        {
            innerCount = 0;
            ajaxHeader["x-requested-with"] = "XMLHttpRequest";
        }
        #endregion
        #region 登录相关方法

        /// <summary>
        /// The login reply is handled as JSON text: the token is the string between "token":" and
        /// the next quote, and no User is created when that pattern is absent.
        /// </summary>
        protected override void LoginProc()
        {
            string token = baixing.api.User.getToken(CurrentSiteUser.UserName, CurrentSiteUser.Password);
            if (!string.IsNullOrEmpty(token))
            {
                string t = null;
                if (CrawlHelper.TrySubString(token, "\"token\":\"", "\"", ref t))
                {
                    _user = new User(t);
                }
            }
            if (_user == null)
            {
                LoginCallback(false, StringResource.LoginErrorUser);
            }
            else
            {
                // Fills dictCategory as name to id from the children of the entry at index 2 of
                // the category list.
                string cats = baixing.api.Category.all();
                Hashtable cat = JSON.JsonDecode(cats) as Hashtable;
                ArrayList data = cat["result"] as ArrayList;
                Hashtable module = data[2] as Hashtable;
                ArrayList subCategories = module["children"] as ArrayList;
                foreach (object m in subCategories)
                {
                    Hashtable mht = m as Hashtable;
                    dictCategory[mht["name"].ToString()] = mht["id"].ToString();
                }

                // When the agent's CityArea is one of these four districts, that name is searched
                // in the city list instead of City.
                List<string> areaList = new List<string>(new string[] { "昆山", "常熟", "张家港", "太仓" });
                string cityName = HouseGlobal.CurrentUser.City;
                if (areaList.Contains(HouseGlobal.CurrentUser.CityArea))
                {
                    isSubArea = true;
                    cityName = HouseGlobal.CurrentUser.CityArea;
                }

                // City.all returns entries that either carry a nested cities list or are cities
                // themselves. Both shapes are searched for an exact name match first.
                string c = baixing.api.City.all();
                Hashtable ht = JSON.JsonDecode(c) as Hashtable;
                ArrayList cs = ht["result"] as ArrayList;
                bool found = false;
                foreach (object hc in cs)
                {
                    Hashtable chash = hc as Hashtable;
                    if (chash.ContainsKey("cities"))
                    {
                        ArrayList cts = chash["cities"] as ArrayList;
                        foreach (object hct in cts)
                        {
                            Hashtable cityHash = hct as Hashtable;
                            if (cityHash["name"].ToString() == cityName)
                            {
                                found = true;
                                cityId = cityHash["id"].ToString();
                                this.CityId = cityHash["englishName"].ToString();
                                break;
                            }
                        }

                        // Fallback inside a group: accept a city whose englishName equals the
                        // CityId already held. It does not set found, so later entries keep being
                        // scanned; the last such match wins unless a later exact name match
                        // appears.
                        if (!found)
                        {
                            foreach (object hct in cts)
                            {
                                Hashtable cityHash = hct as Hashtable;
                                if (cityHash["name"].ToString() == cityName || CrawlHelper.EqualsString(cityHash["englishName"].ToString(), this.CityId))
                                {
                                    cityId = cityHash["id"].ToString();
                                    this.CityId = cityHash["englishName"].ToString();
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (chash["name"].ToString() == cityName)
                        {
                            cityId = chash["id"].ToString();
                            this.CityId = chash["englishName"].ToString();
                            found = true;
                            break;
                        }
                        else if (!found)
                        {
                            if (chash["name"].ToString() == cityName || CrawlHelper.EqualsString(chash["englishName"].ToString(), this.CityId))
                            {
                                cityId = chash["id"].ToString();
                                this.CityId = chash["englishName"].ToString();
                                break;
                            }
                        }
                    }

                    // Only an exact name match ends the scan early.
                    if(found)
                        break;
                }

                if (string.IsNullOrEmpty(cityId))
                {
                    LoginCallback(false, "城市查找失败");
                }
                else{
                    // Loads the district tree for the numeric cityId; login is reported as
                    // successful only after this step.
                    string areas = baixing.api.City.areas(cityId);
                    Hashtable area = JSON.JsonDecode(areas) as Hashtable;
                    ArrayList ars = area["result"] as ArrayList;
                    AreaInfos = new List<AreaInfo>();
                    foreach (object har in ars)
                    {
                        AreaInfo ai = AreaInfo.Parse(har as Hashtable);
                        AreaInfos.Add(ai);
                    }

                    LoginCallback(true, string.Empty);
                }
            }
        }

        /// <summary>
        /// Deletes the ad whose id is CurDataRefId. The reply is converted with
        /// ConvertUnionToGB2312 and kept in delError; success means the reply contains the text
        /// delete success.
        /// </summary>
        protected override bool RemoteDeleteHouseData()
        {
            baixing.api.Ad ad = new Ad(_user);
            string json = ad.delete(CurDataRefId);
            json = CrawlHelper.ConvertUnionToGB2312(json);
            delError = json;
            return json.Contains("delete success");
        }

        /// <summary>
        /// Success is reported with an empty url and id; on failure the raw delete reply is passed
        /// to PostNext as the message.
        /// </summary>
        protected override void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                PostNext(delError);
            }
        }

        #endregion

        #region Post Handle
        /// <summary>
        /// Chooses a category key from subtype and deal type. Shops, offices and the default
        /// residential case have keys for both sale and rent. Temporary, Close, Factory and Other
        /// get changfang only when renting, so selling one leaves cat empty and ends in the
        /// not-supported message.
        /// </summary>
        protected override void PostHouseData()
        {
            string cat = string.Empty;
            switch (CurrentHouseData.SubType)
            {
                case HouseDataSubType.Shop:
                    if (CurrentHouseData.DataType == HouseDataType.Sell)
                    {
                        cat = "shangpuchushou";
                    }
                    else
                    {
                        cat = "jingyingzhuanrang";
                    }
                    break;
                case HouseDataSubType.Office:
                    if (CurrentHouseData.DataType == HouseDataType.Sell)
                    {
                        cat = "shoufang";
                    }
                    else
                    {
                        cat = "shangpu";
                    }
                    break;
                case HouseDataSubType.Temporary:
                case HouseDataSubType.Close:
                case HouseDataSubType.Factory:
                case HouseDataSubType.Other:
                    if (CurrentHouseData.DataType == HouseDataType.Rent)
                    {
                        cat = "changfang";
                    }
                    break;
                default:
                    if (CurrentHouseData.DataType == HouseDataType.Sell)
                    {
                        cat = "ershoufang";
                    }
                    else
                    {
                        cat = "zhengzu";
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(cat))
            {
                // Ad.meta describes the category's fields: each result entry has type, name and
                // data, and the entry names become the keys of poolObjects.
                string fieldJson = _user.GetFields(cat);
                Hashtable fields = JSON.JsonDecode(fieldJson) as Hashtable;

                if (fields != null)
                {
                    Dictionary<string, object> poolObjects = new Dictionary<string, object>();

                    // targetId falls back to the first district's id. The first district whose
                    // name matches compname replaces it, and within that district the first child
                    // matching CommName replaces it again. With no districts at all the value
                    // stays empty.
                    string targetId = string.Empty;
                    string compname = isSubArea ? CurrentHouseData.CommName : CurrentHouseData.Wymc;
                    foreach (AreaInfo ai in AreaInfos)
                    {
                        if (string.IsNullOrEmpty(targetId))
                        {
                            targetId = ai.Id;
                        }

                        if (CrawlHelper.ContainsString(ai.Name, compname))
                        {
                            targetId = ai.Id;
                            if (ai.Childs != null && ai.Childs.Count > 0)
                            {
                                foreach (AreaInfo sai in ai.Childs)
                                {
                                    if (CrawlHelper.ContainsString(sai.Name, CurrentHouseData.CommName))
                                    {
                                        targetId = sai.Id;
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                    }

                    poolObjects["地区"] = targetId;
                    poolObjects["title"] = CurrentHouseData.Title;
                    // br and p tags become CRLF and closing p tags are dropped before
                    // GetInnerText, so paragraph breaks survive as plain line breaks.
                    Regex reg = new Regex("<br>|<p>", RegexOptions.IgnoreCase);
                    string s = reg.Replace(Content, "\r\n");
                    Regex reg1 = new Regex("</p>", RegexOptions.IgnoreCase);
                    s = reg1.Replace(s, string.Empty);
                    s = HouseHelper.Instance.GetInnerText(s).Trim();
                    poolObjects["content"] = s;
                    poolObjects["contact"] = MobileNo;

                    //图片处理开始
                    List<string> images = new List<string>();
                    // Upload settings are the server URL, the form field name for the file, and
                    // extra form fields. The extra fields are copied into keyValues and sent with
                    // every image.
                    string iconfig = baixing.api.Img.getConfig();
                    Hashtable imgconfig = JSON.JsonDecode(iconfig) as Hashtable;
                    Hashtable imgResult = imgconfig["result"] as Hashtable;
                    string postUrl = imgResult["server"].ToString();
                    string fileKey = imgResult["fileKey"].ToString();
                    Hashtable hparams = imgResult["params"] as Hashtable;
                    Dictionary<string, string> keyValues = new Dictionary<string, string>();
                    foreach (object hk in hparams.Keys)
                    {
                        keyValues[hk.ToString()] = hparams[hk.ToString()].ToString();
                    }

                    ArrayList list = fields["result"] as ArrayList;
                    foreach (object o in list)
                    {
                        Hashtable field = o as Hashtable;
                        string type = field["type"].ToString();
                        string name = field["name"].ToString();
                        object data = field["data"];
                        switch (type)
                        {
                            // In SelectDropDown the fourth argument is the fallback option index.
                            // For 房型 the value -1 never matches an index, so an unmatched house
                            // type stores an empty string.
                            case "select":
                                if (name == "装修情况")
                                {
                                    SelectDropDown(CurrentHouseData.ShortGanjiFitmentType, data, 2, name, poolObjects);
                                }
                                else if (name == "房型")
                                {
                                    SelectDropDown(CurrentHouseData.HouseType.ToString(), data, -1, name, poolObjects);
                                }
                                else if (name == "类型")
                                {
                                    // 类型 is built from the subtype name plus 出售 or 出租 and stored
                                    // as the list of every option whose label matches.
                                    List<string> ty = new List<string>();
                                    ty.Add(CurrentHouseData.SubTypeName + (CurrentHouseData.DataType == HouseDataType.Sell ? "出售" : "出租"));
                                    SelectCheckboxes(ty, data, 1, name, poolObjects);
                                }
                                else if (name == "分类")
                                {
                                    // Shops and offices use their own type text; every other
                                    // subtype chooses whole or single-room rent from RentType.
                                    if (CurrentHouseData.SubType == HouseDataSubType.Shop)
                                    {
                                        SelectDropDown(CurrentHouseData.ShopData.Type, data, 1, name, poolObjects);
                                    }
                                    else if (CurrentHouseData.SubType == HouseDataSubType.Office)
                                    {
                                        SelectDropDown(CurrentHouseData.OfficeData.Type, data, 1, name, poolObjects);
                                    }
                                    else
                                    {
                                        string typ = CurrentHouseData.RentData.RentType == RentType.Whole ? "整套出租" : "单间出租";
                                        SelectDropDown(typ, data, 1, name, poolObjects);
                                    }
                                }
                                break;
                            // Radio fields are left unset.
                            case "radio":
                                break;
                            case "checkbox":
                                if (name == "房型")
                                {
                                    SelectDropDown(CurrentHouseData.HouseType.ToString(), data, 1, name, poolObjects);
                                }
                                break;
                            // All other field types are treated as text and matched by name
                            // fragments. The first matching test wins, and an unmatched field is
                            // left out of poolObjects.
                            default:
                                if (CrawlHelper.ContainsString(name, "面积"))
                                {
                                    poolObjects[name] = CurrentHouseData.BuildArea.ToString();
                                }
                                else if (CrawlHelper.ContainsString("写字楼名称", name))
                                {
                                    poolObjects[name] = CurrentHouseData.AreaName;
                                }
                                else if (CrawlHelper.ContainsString("楼层", name))
                                {
                                    poolObjects[name] = CurrentHouseData.HouseFloor.ToString();
                                }
                                else if (CrawlHelper.ContainsString("价格", name) || CrawlHelper.ContainsString("租金", name))
                                {
                                    // Office rent is sent as Price divided by 30 and by BuildArea
                                    // with two decimals, e.g. 9000 and 100 give 3.00. Every other
                                    // case sends Price unchanged.
                                    if (CurrentHouseData.SubType == HouseDataSubType.Office
                                        && CurrentHouseData.DataType == HouseDataType.Rent)
                                    {
                                        poolObjects[name] = (CurrentHouseData.Price / 30d / CurrentHouseData.BuildArea).ToString("F2");
                                    }

                                    else
                                        poolObjects[name] = CurrentHouseData.Price.ToString();
                                }
                                else if (CrawlHelper.ContainsString("小区名", name))
                                {
                                    poolObjects[name] = CurrentHouseData.AreaName;
                                }
                                else if (CrawlHelper.ContainsString("具体地点", name))
                                {
                                    poolObjects[name] = CurrentHouseData.Address;
                                }
                                break;
                        }
                    }

                    // Only the first five images are uploaded. An upload whose reply lacks the url
                    // pattern is skipped, so images can hold fewer entries than were uploaded.
                    List<HouseImage> newImages = CurrentHouseData.AllImages;
                    if (newImages.Count > 5)
                    {
                        newImages = newImages.GetRange(0, 5);
                    }
                    foreach (HouseImage image in newImages)
                    {
                        string re = base.UploadImage(image, keyValues, null, postUrl, postUrl, fileKey, "image/jpeg");
                        string res = null;
                        // The url value is cut out of the raw reply text rather than decoded as
                        // JSON.
                        if (CrawlHelper.TrySubString(re, "\"url\":\"\\", "\",", ref res))
                        {
                            images.Add(res);
                        }
                    }
                    poolObjects["images"] = images;

                    // The insert uses the englishName held in CityId and the category key, not the
                    // numeric cityId.
                    baixing.api.Ad ad = new baixing.api.Ad(_user);
                    string result = ad.insert(poolObjects, CityId, cat);
                    // An empty reply is reported as a connection problem.
                    if (string.IsNullOrEmpty(result))
                    {
                        PostNext("请确认网络连接是否正确，并且检查服务是否打开");
                    }
                    else
                    {
                        try
                        {
                            Hashtable returnHash = JSON.JsonDecode(result) as Hashtable;
                            Hashtable adResult = returnHash["result"] as Hashtable;
                            string curUrl = adResult["link"].ToString();
                            string adid = adResult["id"].ToString();

                            // Blocks the posting thread for 60 seconds before success is reported.
                            Thread.Sleep(60000);
                            ItemPostStop(HousePostStatus.Create(true, curUrl, adid));
                        }
                        catch(Exception e1)
                        {
                            LogManager.Error("PostHouseData", e1, result);
                            string m = string.Empty;
                            if (!CrawlHelper.TrySubString(result, "message\":\"", "\"", ref m))
                            {
                                m = StringResource.FormError;
                            }
                            else
                            {
                                m = CrawlHelper.ConvertUnionToGB2312(m);
                            }
                            PostNext(m);
                        }
                    }
                }
                else
                {
                    PostNext("获取类别错误");
                }
            }
            else
            {
                PostNext("暂时不支持[" + CurrentHouseData.SubTypeName + "]类别，请等待。");
            }
        }

        /// <summary>
        /// Collects the value of every option whose label matches any entry of vals. An option
        /// matched by two entries is added twice, and no match stores an empty list.
        /// </summary>
        private void SelectCheckboxes(List<string> vals, object data, int defIndex, string name, Dictionary<string, object> values)
        {
            ArrayList list = data as ArrayList;
            List<string> strs = new List<string>();
            foreach (object o in list)
            {
                Hashtable ht = o as Hashtable;
                foreach (string val in vals)
                {
                    if (CrawlHelper.ContainsString(ht["label"].ToString(), val))
                    {
                        strs.Add(ht["value"].ToString());
                    }
                }
            }
            values[name] = strs;
        }

        /// <summary>
        /// Walks the options, remembering the one at defIndex as a fallback, and stops at the first
        /// label that matches value. With options A, B, C, defIndex 2 and no match, C's value is
        /// stored; a match on B stores B's. A negative defIndex with no match stores an empty
        /// string.
        /// </summary>
        private void SelectDropDown(string value, object data, int defIndex, string name, Dictionary<string, object> values)
        {
            ArrayList list = data as ArrayList;
            int i = 0;
            string res = string.Empty;
            foreach (object o in list)
            {
                Hashtable ht = o as Hashtable;
                if (string.IsNullOrEmpty(res) && defIndex == i)
                {
                    res = ht["value"].ToString();
                }

                if (CrawlHelper.ContainsString(ht["label"].ToString(), value))
                {
                    res = ht["value"].ToString();
                    break;
                }
                i++;
            }

            values[name] = res;
        }


        #endregion
    }
}
