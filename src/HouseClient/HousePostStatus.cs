/*
 * What a poster reports for one listing, and what it hands the caller when a code must be typed.
 */
using System.Drawing;

namespace HouseClient
{
    public class HousePostStatus
    {
        public bool Success { get; private set; }
        /// <summary>
        /// The listing's address on the site.
        /// </summary>
        public string Url { get; private set; }
        /// <summary>
        /// The site's id of the listing.
        /// </summary>
        public string Id { get; private set; }
        /// <summary>
        /// Why a failed listing failed.
        /// </summary>
        public string Message { get; set; }

        public static HousePostStatus Create(bool success, string url, string id)
        {
            return new HousePostStatus { Success = success, Url = url, Id = id };
        }
    }

    public class InputImageCodeArgs
    {
        public HousePostBase Poster { get; private set; }
        public Image Image { get; private set; }
        public string Message { get; private set; }

        public InputImageCodeArgs(HousePostBase poster, Image image, string message)
        {
            Poster = poster;
            Image = image;
            Message = message;
        }
    }
}
