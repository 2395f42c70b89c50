/*
 * The web client behind a poster's PostHelper, on HttpWebRequest so that the standard proxy
 * setting applies. It keeps the site's cookies, decodes replies and encodes form values in the
 * poster's encoding, follows redirects and keeps the address it ended at in Url. A relative
 * address, or referer, is resolved against Url.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace HouseClient
{
    public class HttpHelper
    {
        private Encoding encoding;
        private CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// The address of the last reply, after redirects.
        /// </summary>
        public string Url { get; private set; }

        public HttpHelper(Encoding encoding)
        {
            this.encoding = encoding;
        }

        public string DownloadString(string url, string referer = null)
        {
            return encoding.GetString(Send(url, referer, null, null, null));
        }

        public void PostForm(string url, HousePostWebPage page, ref string body)
        {
            PostForm(url, null, page, null, ref body);
        }

        /// <summary>
        /// Posts the page's form fields url-encoded and puts the reply in body.
        /// </summary>
        public void PostForm(string url, string referer, HousePostWebPage page, Dictionary<string, string> headers, ref string body)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> field in page.GetPostFields())
            {
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(HttpUtility.UrlEncode(field.Key, encoding)).Append('=').Append(HttpUtility.UrlEncode(field.Value, encoding));
            }
            byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
            body = encoding.GetString(Send(url, referer, headers, "application/x-www-form-urlencoded", data));
        }

        public Image GetImage(string url, string referer, Dictionary<string, string> headers)
        {
            return Image.FromStream(new MemoryStream(Send(url, referer, headers, null, null)));
        }

        /// <summary>
        /// Posts the fields and one file as multipart/form-data and answers the reply text.
        /// </summary>
        public string PostMultipart(string url, string referer, Dictionary<string, string> fields, Dictionary<string, string> headers,
            string fileFieldName, string fileName, byte[] file, string contentType)
        {
            string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
            MemoryStream ms = new MemoryStream();
            StringBuilder sb = new StringBuilder();
            if (fields != null)
            {
                foreach (KeyValuePair<string, string> field in fields)
                {
                    sb.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + field.Key + "\"\r\n\r\n" + field.Value + "\r\n");
                }
            }
            sb.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileFieldName + "\"; filename=\"" + fileName
                + "\"\r\nContent-Type: " + contentType + "\r\n\r\n");
            byte[] head = encoding.GetBytes(sb.ToString());
            ms.Write(head, 0, head.Length);
            ms.Write(file, 0, file.Length);
            byte[] tail = encoding.GetBytes("\r\n--" + boundary + "--\r\n");
            ms.Write(tail, 0, tail.Length);
            return encoding.GetString(Send(url, referer, headers, "multipart/form-data; boundary=" + boundary, ms.ToArray()));
        }

        private string Resolve(string url)
        {
            return Url == null ? url : new Uri(new Uri(Url), url).AbsoluteUri;
        }

        /// <summary>
        /// A GET when data is null, else a POST of data.
        /// </summary>
        private byte[] Send(string url, string referer, Dictionary<string, string> headers, string contentType, byte[] data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Resolve(url));
            request.CookieContainer = cookies;
            request.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrEmpty(referer))
            {
                request.Referer = Resolve(referer);
            }
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }
            if (data != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                Url = response.ResponseUri.AbsoluteUri;
                return ms.ToArray();
            }
        }
    }
}
