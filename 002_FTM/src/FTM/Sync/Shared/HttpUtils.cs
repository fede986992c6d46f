/*
 * Checks strings against one case-insensitive regular expression for script-like content, through
 * a lazily built, thread-safe singleton.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace FTM.Sync.Shared
{
    public class HttpUtils
    {
        public static HttpUtils Instance
        {
            get { return _instance.Value; }
        }

        Regex _xssChecker;

        private HttpUtils()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("((alert|on\\w+|function\\s+\\w+)\\s*\\(\\s*(['+\\d\\w][,'+\\d\\w\\s]*)?\\))"); 
            builder.Append("|(<(script|iframe|embed|frame|frameset|object|img|applet|body|html|style|layer|link|ilayer|meta|bgsound))"); 

            _xssChecker = new Regex(builder.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns true for null or empty text and when nothing matches. It returns false for calls
        /// such as alert(1), an on-prefixed word with arguments, a function declaration, or an
        /// opening tag such as &lt;script.
        /// </summary>
        public bool HaveXSSInString(string stringToCheck)
        {
            if (String.IsNullOrEmpty(stringToCheck))
                return true;

            return !_xssChecker.IsMatch(stringToCheck);
        }

        #region Singleton Instance
        private static Lazy<HttpUtils> _instance = new Lazy<HttpUtils>(() => new HttpUtils(), true);
        #endregion
    }
}
