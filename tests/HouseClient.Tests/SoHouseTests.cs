/*
 * Tests the form-based poster against the sites.py server. It covers checking and performing
 * login, posting a sale, a rent and an untitled listing, and deleting a listing it has just
 * posted. Pages are read back to check which fields and values the site stored.
 */
using System.Collections.Generic;
using System.Net;
using HouseClient;
using Xunit;

namespace HouseClient.Tests
{
    public class SoHouseTests
    {
        public SoHouseTests()
        {
            Stub.Start();
        }

        private static SoHousePost Poster(string password)
        {
            return new SoHousePost { CurrentSiteUser = new SiteUser { UserName = "agent01", Password = password } };
        }

        private static string View(HousePostStatus status)
        {
            // The site's pages are decoded as gb2312, so the Chinese titles and values compare
            // correctly.
            return Stub.Get(status.Url, "gb2312");
        }

        [Fact]
        public void CheckLoginAnswersFromTheSiteAndAWrongPasswordIsReported()
        {
            SoHousePost poster = Poster("sh-secret");
            // CheckLogin is false before Login and true after it, so it reflects the session Login
            // opened on this poster.
            Assert.False(poster.CheckLogin());
            Assert.True(poster.Login());
            Assert.True(poster.CheckLogin());

            string message = null;
            poster = Poster("wrong");
            poster.LoginCompleted += (success, m) => message = m;
            Assert.False(poster.Login());
            // A wrong password reports the site's own message, not StringResource.LoginErrorUser.
            Assert.Equal("用户名或密码错误", message);
        }

        [Fact]
        public void PostsListingsWithTheEstateFoundOrChosenByDistrict()
        {
            List<HousePostStatus> results = Stub.Post(Poster("sh-secret"),
                Stub.House(HouseDataType.Sell, "表单一 观前两房"), Stub.House(HouseDataType.Rent, "表单一 湖东整租"),
                Stub.House(HouseDataType.Rent, string.Empty));

            Assert.True(results[0].Success);
            // The listing URL is built from the returned id.
            Assert.Equal("http://www.so-house.com/chushou/view" + results[0].Id + ".html", results[0].Url);
            string sale = View(results[0]);
            Assert.Contains("表单一 观前两房", sale);
            // The estate, district, area and photo count appear together on the sale page.
            Assert.Contains("观前小区 姑苏区 观前 照片1张", sale);
            // These check the raw values the site stored for fields the poster filled in.
            Assert.Contains("<th>tsv</th><td>xcf9xcf</td>", sale);
            Assert.Contains("<th>age</th><td>8</td>", sale);

            string rent = View(results[1]);
            Assert.Contains("湖东新苑 工业园区 湖东", rent);
            Assert.Contains("<th>tfadd</th><td>星港街200号</td>", rent);
            // For the rent, pzv holds several values joined with xcf.
            Assert.Contains("<th>pzv</th><td>xcf1xcf2xcf3xcf</td>", rent);
            Assert.Equal("标题不能为空", results[2].Message);
        }

        [Fact]
        public void DeletesAListingByItsId()
        {
            SoHousePost poster = Poster("sh-secret");
            // The listing is posted through the same poster whose session then serves the delete.
            HousePostStatus posted = Stub.Post(poster, Stub.House(HouseDataType.Sell, "表单一 待删除"))[0];
            Assert.Contains("表单一 待删除", View(posted));

            HousePostStatus deleted = null;
            poster.ItemCompleted += (house, status) => deleted = status;
            Assert.True(poster.Delete(Stub.House(HouseDataType.Sell, "表单一 待删除"), posted.Id));
            Assert.True(deleted.Success);
            // Once deleted, the view page answers with an HTTP error.
            Assert.Throws<WebException>(() => View(posted));
        }
    }
}
