/*
 * Static helpers for the API client: a random hyphenated identifier, an MD5 hex digest, JSON
 * serialisation of argument dictionaries, and a file type lookup keyed by a file's first two
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft;
using Newtonsoft.Json;

namespace baixing.api
{
    public class BxUtil
    {
        /// <summary>
        /// 生成UUID
        /// </summary>
        public static string GetUUID()
        {
            // Seeds Random from a new Guid, so calls in the same millisecond differ. It then writes
            // 8-4-4-4-12 hex characters joined by hyphens, 36 characters in all. r.Next(0, 15)
            // returns 0 to 14, so each character is a digit from 0 to e.
            StringBuilder sb = new StringBuilder();
            Random r = new Random(Guid.NewGuid().GetHashCode());
            int[] groupLengths = new int[] { 8, 4, 4, 4, 12 };
            for (int i = 0; i < 5; i++)
            {
                //每段个字符串
                StringBuilder group = new StringBuilder();
                for (int j = 1; j <= groupLengths[i]; j++)
                {
                    group.Append(Convert.ToString(r.Next(0, 15), 16));
                }
                if (i > 0)
                {
                    sb.Append("-");
                }
                sb.Append(group);
            }
            return sb.ToString();
        }

        /**
        * 生成md5加校验
        */
        public static string GetMD5(string myString)
        {
            // Hashes the UTF-8 bytes and writes each of the 16 result bytes as two lowercase hex
            // digits, padding values below 16 with a zero (0x0a becomes 0a), for 32 characters.
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] fromData = Encoding.UTF8.GetBytes(myString);
            byte[] targetData = md5.ComputeHash(fromData);
            string hex = null;

            for (int i = 0; i < targetData.Length; i++)
            {
                if (targetData[i] < 16)
                    hex += "0";
                hex += targetData[i].ToString("x");
            }

            return hex;
        }

        public static string Dictionary2Json(Dictionary<string, object> data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Identical to Dictionary2Json: both use JsonConvert.SerializeObject.
        /// </summary>
        public static string Dictionary2JsonFormat(Dictionary<string, object> data)
        {
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Joins the decimal values of the first two bytes with no separator (bytes 1 and 2 give
        /// 12) and looks that key up in fileTypes. A key not in the table throws
        /// KeyNotFoundException. A file shorter than two bytes, or any read error, is written to
        /// the console and thrown again after the file is closed.
        /// </summary>
        public static string CheckTrueFileName(string path)
        {
            Dictionary<string, string> fileTypes = new Dictionary<string, string>();
            fileTypes.Add("255216", "JPG");
            fileTypes.Add("7173", "GIF");
            fileTypes.Add("6677", "BMP");
            fileTypes.Add("13780", "PNG");
            fileTypes.Add("8297", "RAR");
            fileTypes.Add("8075", "ZIP");
            fileTypes.Add("6063", "XML");
            fileTypes.Add("6033", "HTML");
            fileTypes.Add("239187", "ASPX");
            fileTypes.Add("117115", "CS");
            fileTypes.Add("119105", "JS");
            fileTypes.Add("210187", "TXT");
            fileTypes.Add("64101", "BAT");
            fileTypes.Add("10056", "BTSEED");
            fileTypes.Add("5666", "PSD");
            fileTypes.Add("3780", "PDF");
            fileTypes.Add("7384", "CHM");
            fileTypes.Add("70105", "LOG");
            fileTypes.Add("8269", "REG");
            fileTypes.Add("6395", "HLP");

            // The file is opened read-only, and both reader and stream are closed before the
            // lookup.
            FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            BinaryReader r = new BinaryReader(fs);
            string fileclass = " ";
            try
            {
                byte buffer;
                buffer = r.ReadByte();
                fileclass = buffer.ToString();
                buffer = r.ReadByte();
                fileclass += buffer.ToString();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                r.Close();
                fs.Close();
                throw;
            }
            r.Close();
            fs.Close();
            return fileTypes[fileclass];
        }
    }
}
