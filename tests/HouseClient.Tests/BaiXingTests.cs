/*
 * Tests the classifieds poster end to end against the sites.py server: logging in and resolving
 * the agent's city or district to a city id, posting several listings in one call, and deleting
 * ads by id. Each test builds a new poster for the site account, with a password chosen per case.
 * Ads to be deleted are inserted through the API library rather than through the poster, so the
 * delete test does not depend on posting working.
 */
using System.Collections.Generic;
using System.Net;
using baixing.api;
using HouseClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HouseClient.Tests
{
    public class BaiXingTests
    {
        public BaiXingTests()
        {
            Stub.Start();
        }

        /// <summary>
        /// Only the password varies between cases; a wrong one drives the login failure paths.
        /// </summary>
        private static BaiXingApiPost Poster(string password)
        {
            return new BaiXingApiPost { CurrentSiteUser = new SiteUser { UserName = "agent01", Password = password } };
        }

        /// <summary>
        /// An ad of agent01's, inserted through the API library; answers its id and link.
        /// </summary>
        public static JToken InsertAd(string title)
        {
            // A token is fetched directly from user name and password, so the ad is created
            // without the poster's login.
            string token = (string)JObject.Parse(User.getToken("agent01", "bx-secret"))["result"]["token"];
            Dictionary<string, object> fields = new Dictionary<string, object>
            {
                { "title", title }, { "地区", "1101" }, { "面积", "50" }, { "价格", "120" }
            };
            // The result object carries the id and link that the delete test uses.
            return JObject.Parse(new Ad(new User(token)).insert(fields, "suzhou", "ershoufang"))["result"];
        }

        [Fact]
        public void LoginFindsTheCityOrDistrictAndReportsFailures()
        {
            string message = null;
            BaiXingApiPost poster = Poster("bx-secret");
            Assert.True(poster.Login());
            Assert.Equal("suzhou", poster.CityId);

            poster = Poster("wrong");
            poster.LoginCompleted += (success, m) => message = m;
            Assert.False(poster.Login());
            Assert.Equal(StringResource.LoginErrorUser, message);

            // This changes the shared agent's city fields in place; the finally block restores the
            // values Stub.Start set, because every other test reads the same
            // HouseGlobal.CurrentUser.
            HouseUser agent = HouseGlobal.CurrentUser;
            try
            {
                // Changing only the district changes the resolved id, so the district is looked
                // up, not just the city.
                agent.CityArea = "昆山";
                poster = Poster("bx-secret");
                Assert.True(poster.Login());
                Assert.Equal("kunshan", poster.CityId);

                // A city the server does not know makes Login return false and report the lookup
                // failure message.
                agent.City = "拉萨";
                agent.CityArea = "城关区";
                poster = Poster("bx-secret");
                poster.LoginCompleted += (success, m) => message = m;
                Assert.False(poster.Login());
                Assert.Equal("城市查找失败", message);
            }
            finally
            {
                agent.City = "苏州";
                agent.CityArea = "姑苏区";
            }
        }

        [Fact]
        public void PostsListingsAndReportsUnsupportedAndRefusedOnes()
        {
            // The four listings are a sale, a rent, an unsupported sub type and an empty title;
            // the assertions rely on results arriving in the order the listings are passed.
            HouseData factory = Stub.House(HouseDataType.Sell, "厂房出售");
            factory.SubType = HouseDataSubType.Factory;
            List<HousePostStatus> results = Stub.Post(Poster("bx-secret"),
                Stub.House(HouseDataType.Sell, "分类 观前两房"), Stub.House(HouseDataType.Rent, "分类 湖东整租"),
                factory, Stub.House(HouseDataType.Sell, string.Empty));

            Assert.True(results[0].Success);
            Assert.StartsWith("http://suzhou.baixing.com/ershoufang/a", results[0].Url);
            // The ad page is fetched back to confirm the listing fields were mapped: district,
            // decoration, room layout and an uploaded image.
            string page = Stub.Get(results[0].Url, "utf-8");
            Assert.Contains("分类 观前两房", page);
            Assert.Contains("<td>观前</td>", page);
            Assert.Contains("<td>精装修</td>", page);
            Assert.Contains("<td>2室1厅1卫</td>", page);
            Assert.Contains("<img src=", page);
            Assert.True(results[1].Success);
            // The rent ad sits under a different category path, which is built here from the
            // returned id.
            Assert.Contains("<td>整套出租</td>", Stub.Get("http://suzhou.baixing.com/zhengzu/a" + results[1].Id + ".html", "utf-8"));
            Assert.Equal("暂时不支持[厂房]类别，请等待。", results[2].Message);
            Assert.False(results[3].Success);
            Assert.Equal("标题不能为空", results[3].Message);
        }

        [Fact]
        public void DeletesAnAdByItsIdAndReportsAnUnknownOne()
        {
            JToken ad = InsertAd("待删除的广告");
            List<HousePostStatus> results = new List<HousePostStatus>();
            BaiXingApiPost poster = Poster("bx-secret");
            poster.ItemCompleted += (item, status) => results.Add(status);
            HouseData house = Stub.House(HouseDataType.Sell, "待删除的广告");
            Assert.True(poster.Delete(house, (string)ad["id"]));
            // This id has no ad; Delete still returns true, and the failure arrives through
            // ItemCompleted.
            Assert.True(poster.Delete(house, "1"));

            Assert.True(results[0].Success);
            // After deletion the ad's link answers with an HTTP error, which WebClient raises as
            // WebException.
            Assert.Throws<WebException>(() => Stub.Get((string)ad["link"], "utf-8"));
            Assert.False(results[1].Success);
            Assert.Contains("信息不存在", results[1].Message);
        }
    }
}
