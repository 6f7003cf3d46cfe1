using System;
using TrackIt.Business.Administration;
using TrackIt.Core.BOM.ChangeManagement;
using TrackIt.Core.BOM.Notification;
using TrackIt.Core.Localization;
using TrackIt.Core.SystemNotification;
using TrackIt.Utility.Common;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Business.ChangeManagement
{
    /// <summary>
    /// Decorates a message by adding a link to the request's decision page, placed both before and
    /// after the body.
    /// </summary>
    internal class DecisionLinkDecorator : MessageDecorator
    {
        #region Constants

        //This is the path that will bring the user to login (if not logged in) and redirect to the change management display
        private static readonly string RequestForChangeUrlPath = "SelfService/Login/?startPath=rfcid/";
        /// <summary>
        /// Used when the self service configuration reports a legacy web server URL; the request id
        /// is added after either path.
        /// </summary>
        private static readonly string LegacyRequestForChangeUrlPath = "RequestForChange/?CHANGEREQUESTID=";
        private const int ClickHereLinkMetadataId = 6269;
        private const int CanNotDetermineWebURLMetadataId = 6303;
        private const string UrlPathSeparator = "/";

        #endregion //Constants

        #region Properties

        private bool _enableHtmlAnchor;
        /// <summary>
        /// Gets or sets a value indicating whether [enabled HTML anchor].
        /// </summary>
        /// <value><c>true</c> if [enabled HTML anchor]; otherwise, <c>false</c>.</value>
        public bool EnableHtmlAnchor
        {
            get { return _enableHtmlAnchor; }
            set { _enableHtmlAnchor = value; }
        }

        private RequestForChange _requestForChange;
        /// <summary>
        /// Gets or sets the request for change.
        /// </summary>
        /// <value>The request for change.</value>
        public RequestForChange RequestForChange
        {
            get { return _requestForChange; }
            set { _requestForChange = value; }
        }

        #endregion //Properties
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DecisionLinkDecorator"/> class.
        /// </summary>
        /// <param name="messageBuilder">The message builder.</param>
        /// <param name="requestForChange">Request for change.</param>
        public DecisionLinkDecorator(MessageBuilder messageBuilder, bool enableHtmlAnchor, RequestForChange requestForChange)
            : base(messageBuilder)
        {
            ValueUtility.AssertNotNullObject("requestForChange", requestForChange);
            _enableHtmlAnchor = enableHtmlAnchor;
            _requestForChange = requestForChange;
        }

        #endregion //Constructors

        #region Overloads

        /// <summary>
        /// Builds the message.
        /// </summary>
        /// <returns>The message.</returns>
        public override Message BuildMessage()
        {
            Message message = base.BuildMessage();

            //Find the Web URL for the request for change and append it
            string webURL = null;
            string requestForChangeLink = null;
            if (TryGetWebURL(out webURL))
            {
                if (EnableHtmlAnchor)
                {
                    requestForChangeLink = ConvertURLToAnchor(webURL);
                }
                else
                {
                    requestForChangeLink = webURL;
                }
                // Example: for URL U and body B, the result is U, two newlines, B, a newline, U,
                // and a newline.
                message.Body = requestForChangeLink + Environment.NewLine + Environment.NewLine + message.Body + Environment.NewLine + requestForChangeLink + Environment.NewLine;
            }
            else
            {
                // Without a URL, a localized notice is added at the end instead, so the message
                // still goes out.
                message.Body = message.Body + Environment.NewLine + Localization.GetDefaultLocalizer()[CanNotDetermineWebURLMetadataId] + Environment.NewLine;
            }

            return message;
        } 
        #endregion //Overloads

        private string ConvertURLToAnchor(string webURL)
        {
            return string.Format(@"<A HREF=""{0}""> {1} </A>", webURL, Localization.GetDefaultLocalizer()[ClickHereLinkMetadataId]);
        }

        /// <summary>
        /// Returns false when the URL cannot be built. Any exception, including the one thrown when
        /// web self service is not installed and webURL is still null, is logged and turns into a
        /// false result.
        /// </summary>
        private bool TryGetWebURL(out string webURL)
        {
            webURL = null;
            try
            {
                bool isLegacyWebServerURL = false;
                if (Administration.Administration.ConfigurationManager.SelfServiceConfiguration.IsWebInstalled)
                {
                    webURL = Administration.Administration.ConfigurationManager.SelfServiceConfiguration.WebServerURL;
                    isLegacyWebServerURL = Administration.Administration.ConfigurationManager.SelfServiceConfiguration.isUsingLegacyWebServerURL;
                }

                string urlPathSeparator = UrlPathSeparator;
                if (webURL.EndsWith(UrlPathSeparator))
                {
                    urlPathSeparator = string.Empty;
                }

                webURL = webURL + urlPathSeparator + (isLegacyWebServerURL ? LegacyRequestForChangeUrlPath : RequestForChangeUrlPath) + this._requestForChange.Id;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return !webURL.IsEmptyOrNullString();
        }
    }
}
