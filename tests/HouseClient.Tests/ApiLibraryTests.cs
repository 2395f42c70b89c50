/*
 * Exercises the API library directly against the local sites.py server: signing in with a mobile
 * code, reading the signed-in user and a page of its ads, and reading the image upload settings.
 */
using baixing.api;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HouseClient.Tests
{
    public class ApiLibraryTests
    {
        public ApiLibraryTests()
        {
            Stub.Start();
        }

        [Fact]
        public void AMobileCodeGivesATokenForTheUserAndItsAds()
        {
            const string mobile = "13800000001";
            // A made-up code must return no result.
            JToken wrong = (JToken)User.auth(mobile, "000000");
            Assert.Null(wrong["result"]);

            User.code(mobile);
            // The SMS line is read before and after sendMobileCode, and the two must differ, which
            // shows a new code was sent; the code is the fourth space-separated word of that line.
            string sms = Stub.Output("SMS to " + mobile);
            User.sendMobileCode(mobile);
            Assert.NotEqual(sms, Stub.Output("SMS to " + mobile));
            string code = Stub.Output("SMS to " + mobile).Split(' ')[3];
            User user = new User((string)((JToken)User.auth(mobile, code))["result"]["token"]);

            Assert.Equal("agent01", (string)((JToken)user.getCurrentUser())["result"]["name"]);
            BaiXingTests.InsertAd("第一条");
            BaiXingTests.InsertAd("第二条");
            // Two ads are inserted first, so the call with 0, 1, 0 can be checked to return
            // exactly one ad while total still counts at least both.
            JToken ads = (JToken)user.getMyAds(0, 1, 0);
            Assert.Single(ads["result"]);
            Assert.True((int)ads["total"] >= 2);

            JToken config = JObject.Parse(Img.getConfig())["result"];
            Assert.Equal("http://img.baixing.net/upload/", (string)config["server"]);
            Assert.Equal("file", (string)config["fileKey"]);
        }
    }
}
