/*
 * The base of every poster. The caller logs in, posts a list of listings or deletes one through
 * the public calls here and hears back through the events. The posters do the site's work in the
 * overridden steps and report through LoginCallback, ItemPostStop and PostNext; each listing ends
 * at one of the last two, which report it and start the next. A poster that needs a typed code
 * pauses at UserInputImageCode until the caller answers InputImageCodeCallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace HouseClient
{
    public abstract class HousePostBase
    {
        private Queue<HouseData> pending = new Queue<HouseData>();
        private bool logined = false;

        protected HousePostBase(Encoding encoding)
        {
            PostHelper = new HttpHelper(encoding);
        }

        /// <summary>
        /// Tells the caller whether a login succeeded, with the reason when it did not.
        /// </summary>
        public event Action<bool, string> LoginCompleted;
        /// <summary>
        /// Tells the caller how one listing ended.
        /// </summary>
        public event Action<HouseData, HousePostStatus> ItemCompleted;
        /// <summary>
        /// Asks the caller to type the code in the image and answer InputImageCodeCallback.
        /// </summary>
        public event Action<InputImageCodeArgs> ImageCodeRequired;

        public SiteUser CurrentSiteUser { get; set; } = new SiteUser();
        public HouseData CurrentHouseData { get; private set; }
        /// <summary>
        /// The site's id of the listing to delete.
        /// </summary>
        public string CurDataRefId { get; private set; }
        /// <summary>
        /// The site's name for the agent's city.
        /// </summary>
        public string CityId { get; set; }
        protected string CurUrl { get; set; }
        protected HttpHelper PostHelper { get; private set; }
        protected Action<bool, string> InputImageCodeCallbackHandler { get; set; }

        protected string MobileNo
        {
            get { return HouseGlobal.CurrentUser.MobileNo; }
        }

        protected string DisplayName
        {
            get { return HouseGlobal.CurrentUser.DisplayName; }
        }

        protected string Content
        {
            get { return CurrentHouseData.Content; }
        }

        #region caller
        public bool Login()
        {
            Run("LoginProc", LoginProc, message => LoginCallback(false, message));
            return logined;
        }

        /// <summary>
        /// Logs in unless CheckLogin answers true, then posts the listings one after another.
        /// False when the login failed.
        /// </summary>
        public bool Post(IEnumerable<HouseData> houses)
        {
            if (!EnsureLogin())
            {
                return false;
            }
            foreach (HouseData house in houses)
            {
                pending.Enqueue(house);
            }
            StartNext();
            return true;
        }

        /// <summary>
        /// Logs in unless CheckLogin answers true, then deletes the listing whose id on the site
        /// is refId. False when the login failed.
        /// </summary>
        public bool Delete(HouseData house, string refId)
        {
            if (!EnsureLogin())
            {
                return false;
            }
            CurrentHouseData = house;
            CurDataRefId = refId;
            Run("DeleteHouseData", DeleteHouseData, PostNext);
            return true;
        }

        /// <summary>
        /// Whether a login of this poster succeeded.
        /// </summary>
        public virtual bool CheckLogin()
        {
            return logined;
        }

        public virtual Image ReGetImageCode()
        {
            throw new NotSupportedException(GetType().Name + " asks for no image code");
        }

        public virtual void ReGetImageCode(Action<Image> callback)
        {
            callback(ReGetImageCode());
        }

        public virtual void InputImageCodeCallback(string imageCode, Action<bool, string> callback)
        {
            throw new NotSupportedException(GetType().Name + " asks for no image code");
        }
        #endregion

        #region poster
        protected abstract void LoginProc();

        protected abstract void PostHouseData();

        protected virtual bool RemoteDeleteHouseData()
        {
            return false;
        }

        protected virtual void DeleteHouseData()
        {
            if (RemoteDeleteHouseData())
            {
                ItemPostStop(HousePostStatus.Create(true, string.Empty, string.Empty));
            }
            else
            {
                PostNext("该网站不支持删除");
            }
        }

        protected void LoginCallback(bool success, string message)
        {
            logined = success;
            if (LoginCompleted != null)
            {
                LoginCompleted(success, message);
            }
        }

        /// <summary>
        /// Reports the current listing and starts the next.
        /// </summary>
        protected void ItemPostStop(HousePostStatus status)
        {
            if (ItemCompleted != null)
            {
                ItemCompleted(CurrentHouseData, status);
            }
            StartNext();
        }

        /// <summary>
        /// Reports the current listing as failed with message and starts the next.
        /// </summary>
        protected void PostNext(string message)
        {
            HousePostStatus status = HousePostStatus.Create(false, null, null);
            status.Message = message;
            ItemPostStop(status);
        }

        protected void UserInputImageCode(InputImageCodeArgs args)
        {
            if (ImageCodeRequired != null)
            {
                ImageCodeRequired(args);
            }
        }

        /// <summary>
        /// Sends the photo's file with fields as multipart/form-data and answers the reply.
        /// </summary>
        protected string UploadImage(HouseImage image, Dictionary<string, string> fields, Dictionary<string, string> headers,
            string url, string referer, string fileFieldName, string contentType)
        {
            return PostHelper.PostMultipart(url, referer, fields, headers, fileFieldName,
                Path.GetFileName(image.FilePath), File.ReadAllBytes(image.FilePath), contentType);
        }

        /// <summary>
        /// url resolved against baseUrl; baseUrl itself when url is empty.
        /// </summary>
        protected string GetContextUrl(string baseUrl, string url)
        {
            return string.IsNullOrEmpty(url) ? baseUrl : new Uri(new Uri(baseUrl), url).AbsoluteUri;
        }

        /// <summary>
        /// Whether the page at url holds text.
        /// </summary>
        protected bool CheckLogin(string url, string text)
        {
            return PostHelper.DownloadString(url).Contains(text);
        }
        #endregion

        private bool EnsureLogin()
        {
            bool checkedIn = false;
            Run("CheckLogin", () => checkedIn = CheckLogin(), message => { });
            return checkedIn || Login();
        }

        private void StartNext()
        {
            if (pending.Count > 0)
            {
                CurrentHouseData = pending.Dequeue();
                Run("PostHouseData", PostHouseData, PostNext);
            }
        }

        /// <summary>
        /// Runs one step of the poster; an exception ends the step as a failure with its message.
        /// </summary>
        private void Run(string step, Action action, Action<string> fail)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogManager.Error(GetType().Name + "." + step, e, string.Empty);
                fail(e.Message);
            }
        }
    }
}
