/*
 * Gives the tests one running sites.py server and helpers around it. Start must run before any web
 * call, because requests reach the server only through the proxy it sets. The printed lines
 * gathered in output are how tests read what the server reports, such as SMS codes. House and Post
 * turn the example listing files into posted results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HouseClient.Tests
{
    /// <summary>
    /// Starts stubs/sites.py once for all tests on a free port, points the default proxy at it and
    /// sets the agent the posters read.
    /// </summary>
    public static class Stub
    {
        /// <summary>
        /// This is passed to the server as STUB_CHECKCODE, so tests know which image code it will
        /// accept.
        /// </summary>
        public const string Code = "4321";
        /// <summary>
        /// A reader thread fills this from the process's output; every access locks it.
        /// </summary>
        private static readonly List<string> output = new List<string>();
        private static readonly object starting = new object();
        private static Process process;

        /// <summary>
        /// Walks up from the test binaries' directory to the first folder that contains
        /// stubs/sites.py; that folder is the server's working directory and the base for example
        /// paths.
        /// </summary>
        public static string Root
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sites.py")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static void Start()
        {
            // Its own lock: Monitor.Wait below lets go of output's, and no test may pass before the proxy is set.
            lock (starting)
            {
                if (process != null)
                {
                    return;
                }
                // Port 0 lets the OS choose a free port; the listener is stopped right away so the
                // server can bind that port.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                ProcessStartInfo info = new ProcessStartInfo("python3", "stubs/sites.py " + port)
                {
                    WorkingDirectory = Root,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                info.EnvironmentVariables["STUB_CHECKCODE"] = Code;
                process = Process.Start(info);
                // e.Data is null when the output stream ends, which is why Output skips null
                // lines.
                process.OutputDataReceived += (sender, e) => { lock (output) { output.Add(e.Data); } };
                process.BeginOutputReadLine();
                // Kills the server when the test domain unloads, so the process does not outlive
                // the run.
                AppDomain.CurrentDomain.DomainUnload += (sender, e) => process.Kill();
                // No Pulse is sent anywhere, so the 100 ms timeout is what wakes each check for
                // the listening line.
                lock (output)
                {
                    while (Output("listening") == null)
                    {
                        Monitor.Wait(output, 100);
                    }
                }

                // This is set only after the server is listening, so any WebClient or WebRequest
                // that uses the default proxy reaches it.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
                HouseGlobal.CurrentUser = new HouseUser { City = "苏州", CityArea = "姑苏区", MobileNo = "13800000001", DisplayName = "张三" };
            }
        }

        /// <summary>
        /// The last line the stand-in printed that holds text.
        /// </summary>
        public static string Output(string text)
        {
            lock (output)
            {
                // FindLast returns the newest match, so after a second SMS the newer code is
                // returned.
                return output.FindLast(line => line != null && line.Contains(text));
            }
        }

        public static string Get(string url, string encoding)
        {
            using (WebClient client = new WebClient())
            {
                // The caller names the page encoding; DownloadString raises WebException on an
                // HTTP error status, which the delete tests expect.
                client.Encoding = Encoding.GetEncoding(encoding);
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Posts the listings through the poster's public call and answers how each ended.
        /// </summary>
        public static List<HousePostStatus> Post(HousePostBase poster, params HouseData[] houses)
        {
            List<HousePostStatus> results = new List<HousePostStatus>();
            // The list is returned right after Post, so it relies on ItemCompleted firing during
            // that call; the handler stays attached to the poster.
            poster.ItemCompleted += (house, status) => results.Add(status);
            Xunit.Assert.True(poster.Post(houses));
            return results;
        }

        /// <summary>
        /// An example listing with another title.
        /// </summary>
        public static HouseData House(HouseDataType type, string title)
        {
            // Reads examples/sale.json for a sale and examples/rent.json for any other type.
            string file = Path.Combine(Root, "examples", type == HouseDataType.Sell ? "sale.json" : "rent.json");
            HouseData house = Newtonsoft.Json.JsonConvert.DeserializeObject<HouseData>(File.ReadAllText(file));
            house.Title = title;
            foreach (HouseImage image in house.AllImages)
            {
                // Image paths in the examples are relative to the folder Root finds, so they are
                // made absolute here.
                image.FilePath = Path.Combine(Root, image.FilePath);
            }
            return house;
        }
    }
}
