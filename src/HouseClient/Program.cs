/*
 * The console start. It creates the poster of the site named, sets the agent and the site's
 * account from the settings file, and posts the listing files one after another or deletes one
 * listing by its id on the site, printing a line for each listing. When a site asks for a code,
 * the image is saved as a PNG file and the code is read from standard input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HouseClient
{
    public class Program
    {
        private static readonly Dictionary<string, Func<HousePostBase>> posters = new Dictionary<string, Func<HousePostBase>>()
        {
            { "baixing", () => new BaiXingApiPost() },
            { "sohouse", () => new SoHousePost() },
            { "tlxxw", () => new TlxxwPost() }
        };

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length < 4 || !posters.ContainsKey(args[0]) || !(args[2] == "post" || (args[2] == "delete" && args.Length == 5)))
            {
                Console.WriteLine("usage: HouseClient.exe baixing|sohouse|tlxxw SETTINGS post LISTING...");
                Console.WriteLine("       HouseClient.exe baixing|sohouse|tlxxw SETTINGS delete LISTING ID");
                return 2;
            }

            JObject settings = JObject.Parse(File.ReadAllText(args[1]));
            HouseGlobal.CurrentUser = settings["CurrentUser"].ToObject<HouseUser>();
            HousePostBase poster = posters[args[0]]();
            if (settings[args[0]] != null)
            {
                poster.CurrentSiteUser = settings[args[0]].ToObject<SiteUser>();
            }

            string loginError = null;
            poster.LoginCompleted += (success, message) => loginError = message;
            poster.ItemCompleted += (house, status) => Console.WriteLine(house.Title + "\t"
                + (status.Success ? status.Url + "\t" + status.Id : status.Message));
            poster.ImageCodeRequired += AskImageCode;

            bool started = args[2] == "post"
                ? poster.Post(args.Skip(3).Select(ReadHouse).ToList())
                : poster.Delete(ReadHouse(args[3]), args[4]);
            if (!started)
            {
                Console.WriteLine(loginError);
                return 1;
            }
            return 0;
        }

        private static HouseData ReadHouse(string path)
        {
            return JsonConvert.DeserializeObject<HouseData>(File.ReadAllText(path));
        }

        /// <summary>
        /// Asks for the code until the site takes it, with a new image after each wrong one.
        /// </summary>
        private static void AskImageCode(InputImageCodeArgs args)
        {
            Image image = args.Image;
            bool wrong = true;
            while (wrong)
            {
                string path = Path.Combine(Path.GetTempPath(), "HouseClient-code.png");
                image.Save(path, ImageFormat.Png);
                Console.WriteLine(args.Message + ": " + path);
                string code = Console.ReadLine();
                if (code == null)
                {
                    return;
                }
                wrong = false;
                args.Poster.InputImageCodeCallback(code.Trim(), (success, message) =>
                {
                    if (!success)
                    {
                        Console.WriteLine(message);
                        wrong = true;
                    }
                });
                if (wrong)
                {
                    image = args.Poster.ReGetImageCode();
                }
            }
        }
    }
}
