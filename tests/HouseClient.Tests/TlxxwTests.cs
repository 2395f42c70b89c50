/*
 * Posts three houses through TlxxwPost against the Stub server, answers the image-code prompt
 * first wrongly and then with Stub.Code, and checks each result and the published list page.
 */
using System.Collections.Generic;
using System.Drawing;
using HouseClient;
using Xunit;

namespace HouseClient.Tests
{
    public class TlxxwTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so Stub.Start runs before each test.
        /// </summary>
        public TlxxwTests()
        {
            Stub.Start();
        }

        [Fact]
        public void PostsWithTheTypedCodeAndAsksAgainAfterAWrongOne()
        {
            TlxxwPost poster = new TlxxwPost();
            List<string> asked = new List<string>();
            poster.ImageCodeRequired += args =>
            {
                asked.Add(args.Message + args.Image.Width);
                // On the first prompt asked holds only the prompt line, so Count is 1 and "0000"
                // is typed; later prompts get Stub.Code.
                string code = asked.Count == 1 ? "0000" : Stub.Code;
                bool again = false;
                args.Poster.InputImageCodeCallback(code, (success, message) =>
                {
                    asked.Add(message);
                    again = !success;
                });
                // again is read right after the call, so the retry happens only if the callback
                // has already run by then.
                if (again)
                {
                    Image image = args.Poster.ReGetImageCode();
                    Assert.True(image.Width > 0);
                    args.Poster.InputImageCodeCallback(Stub.Code, (success, message) => asked.Add(message));
                }
            };
            List<HousePostStatus> results = Stub.Post(poster, Stub.House(HouseDataType.Sell, "表单二 观前两房"),
                Stub.House(HouseDataType.Rent, "表单二 湖东整租"), Stub.House(HouseDataType.Rent, string.Empty));

            Assert.StartsWith("请输入发布验证码", asked[0]);
            Assert.Equal("验证码错误", asked[1]);
            Assert.True(results[0].Success);
            Assert.True(results[1].Success);
            // The third house has an empty title, so this message is expected.
            Assert.Equal("信息标题不能为空", results[2].Message);
            string list = Stub.Get("http://www.tlxxw.com/gqxx/list.asp", "gbk");
            Assert.Contains("表单二 观前两房", list);
            Assert.Contains("<td>1850000</td>", list);
            Assert.Contains("表单二 湖东整租", list);
            Assert.Contains("<td>空调,热水器,宽带</td>", list);
        }
    }
}
