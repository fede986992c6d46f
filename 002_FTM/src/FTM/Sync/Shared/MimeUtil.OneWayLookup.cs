/*
 * Maps file extensions, given without a dot, to MIME type strings through one lazily built shared
 * instance whose constructor fills the table once. Lookups read the table and either return its
 * value or a subtype or fall back to a default. The two filter builders join the image keys or all
 * keys into a "label|*.ext;" string and cache it in a field after the first call. The image list
 * is a snapshot of the keys taken partway through filling, so it covers only the entries added
 * before that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FTM.Sync.Shared
{
    public partial class MimeUtil
    {
        #region .  Singleton  



        /// <summary>
        /// Inmplements a singleton if needed
        /// </summary>
        public static MimeUtil Instance
        {
            get
            {
                // The Lazy is thread-safe, so the constructor and InitLookup run once even under
                // concurrent first access.
                return _instance.Value;
            }
        }


        /// <summary>
        /// Internal class implementing Lazy loading singleton
        /// </summary>
        private static Lazy<MimeUtil> _instance = new Lazy<MimeUtil>(() => new MimeUtil(), true);


        /// <summary>
        /// Both caches stay null until the matching Get...Supported call builds them, and are then
        /// returned unchanged.
        /// </summary>
        private string _imageFilesSupport;
        private string _commonFilesSupport;

        #endregion

        #region .  Ctor  

        /// <summary>
        /// Ctor
        /// </summary>
        private MimeUtil()
        {
            InitLookup();
        }
        #endregion

        #region .  Dictionary & Methods  



        /// <summary>
        /// Mime Type Dictionary
        /// </summary>
        private readonly Dictionary<string, string> mimeTypeLookup = new Dictionary<string, string>();

        /// <summary>
        /// Holds the extensions that count as images for the image file filter; it is filled once
        /// in InitLookup and never changed afterwards.
        /// </summary>
        private readonly List<string> imageExtensions = new List<string>();

        /// <summary>
        /// Populated Mime type lookup with mime types 
        /// </summary>
        private void InitLookup()
        {
            // ==> Images
            // see http://support.microsoft.com/kb/288102
            // also the excellent answer here http://stackoverflow.com/questions/58510/what-mime-type-to-use-for-a-binary-file-thats-specific-to-my-program
            mimeTypeLookup.Add("bmp", "image/bmp");
            mimeTypeLookup.Add("gif", "image/gif");
            mimeTypeLookup.Add("jpeg", "image/jpeg");
            mimeTypeLookup.Add("jpg", "image/jpg");
            mimeTypeLookup.Add("jpe", "image/pjpeg");
            mimeTypeLookup.Add("png", "image/png");
            mimeTypeLookup.Add("tif", "image/tif");
            mimeTypeLookup.Add("tiff", "image/tiff");

            mimeTypeLookup.Add("pct", "application/pct");
            mimeTypeLookup.Add("pict", "application/pict");
            mimeTypeLookup.Add("pdf", "application/pdf");
            mimeTypeLookup.Add("psd", "application/psd");
            mimeTypeLookup.Add("raw", "application/raw");
            mimeTypeLookup.Add("wmf", "application/wmf");
            mimeTypeLookup.Add("emf", "application/emf");
            mimeTypeLookup.Add("pnt", "application/pnt");
            mimeTypeLookup.Add("mac", "application/mac");
            mimeTypeLookup.Add("psp", "application/psp");
            mimeTypeLookup.Add("ai", "application/ai");
            mimeTypeLookup.Add("eps", "application/eps");
            mimeTypeLookup.Add("indd", "application/indd");

            // This snapshot is taken after the image and graphics block, so those 21 keys form the
            // image list; media and document keys added later are not included.
            imageExtensions.AddRange(mimeTypeLookup.Keys.ToList());

            // Media Files
            mimeTypeLookup.Add("mp3", "application/mp3");
            mimeTypeLookup.Add("wav", "application/wav");
            mimeTypeLookup.Add("wma", "application/wma");
            mimeTypeLookup.Add("mpeg", "audio/mpeg");
            mimeTypeLookup.Add("avi", "application/avi");
            mimeTypeLookup.Add("flv", "application/flv");
            mimeTypeLookup.Add("mp4", "application/mp4");
            mimeTypeLookup.Add("m4v", "application/mp4");
            mimeTypeLookup.Add("mpg", "application/mpg");
            mimeTypeLookup.Add("mov", "application/mov");
            mimeTypeLookup.Add("rm", "application/rm");
            mimeTypeLookup.Add("wmv", "application/wmv");

            // documents
            mimeTypeLookup.Add("txt", "application/x-plaintext");
            mimeTypeLookup.Add("text", "application/x-plaintext");
            mimeTypeLookup.Add("doc", "application/msword");
            mimeTypeLookup.Add("docx", "application/msword");
            mimeTypeLookup.Add("rtf", "application/rtf");
            mimeTypeLookup.Add("xls", "application/xls");
            mimeTypeLookup.Add("xlsx", "application/xlsx");
            mimeTypeLookup.Add("wpd", "application/wpd");
            mimeTypeLookup.Add("wps", "application/wps"); // Used by newer versions of MS office such as 2007
            mimeTypeLookup.Add("wks", "application/wks"); // Used by older MS office apps such as word and excel
            mimeTypeLookup.Add("pub", "application/pub");
            mimeTypeLookup.Add("mcw", "application/mcw");
            mimeTypeLookup.Add("pages", "application/pages");
            mimeTypeLookup.Add("pps", "application/pps");
            mimeTypeLookup.Add("ppt", "application/ppt");
            mimeTypeLookup.Add("pptx", "application/pptx");

        }

        /// <summary>
        /// Retrieves A mime type string from a file extension
        /// </summary>
        /// <param name="fileExtension">Extension eg .jpg</param>
        /// <returns>MimeType string</returns>
        public string LookupMimeType(string fileExtension)
        {

            // The fallback for any input that is not a known extension with a leading dot. For
            // example, ".jpg" gives "image/jpg", while "jpg", ".JPG" and "a.jpg" all give
            // "text/plain".
            string mimeType = "text/plain";
            int idxOfDot = fileExtension.IndexOf('.');
            if (idxOfDot != -1 && idxOfDot == 0)
            {
                string key = fileExtension.Substring(1);
                if (this.mimeTypeLookup.ContainsKey(key))
                    mimeType = this.mimeTypeLookup[key];
            }

            return mimeType;
        }

        /// <summary>
        /// Retrievs the sub-type for a file extension
        /// </summary>
        /// <param name="fileExtension"> Extension eg .jpg or jpg</param>
        public string GetSubTypeByExtension(string fileExtension)
        {

            // Null or blank input is returned as given.
            if (string.IsNullOrWhiteSpace(fileExtension))
                return fileExtension;

            var ext = fileExtension;
            // A single leading dot is stripped, so ".docx" and "docx" both look up "docx" and
            // return "msword".
            if (fileExtension.IndexOf('.') == 0)
            {
                ext = fileExtension.Substring(1);
            }

            // An unknown extension is returned unchanged, with its dot if it had one.
            if (!this.mimeTypeLookup.ContainsKey(ext))
                return fileExtension;

            var parts = mimeTypeLookup[ext].Split('/');

            if (parts.Length == 2)
            {
                return parts[1];
            }

            return fileExtension;
        }

        public string GetImageFileSupported()
        {
            // The cache is not locked; two first calls at once would each build the same string,
            // and one of them is kept.
            if (!string.IsNullOrEmpty(_imageFilesSupport))
            {
                return _imageFilesSupport;
            }

            StringBuilder extensionStr = new StringBuilder();
            foreach (var item in imageExtensions)
            {
                // Each pattern ends in a semicolon, including the last, giving e.g.
                // "*.bmp;*.gif;...;*.indd;".
                extensionStr.AppendFormat("*.{0};", item);
            }

            StringBuilder sb = new StringBuilder();
            // The result takes the "description|patterns" form used by file dialog filters, with
            // the localized label before the bar.
            sb.Append(FTM.Shared.GlobalStrings.ImageFiles);
            sb.Append("|");
            sb.Append(extensionStr);

            _imageFilesSupport = sb.ToString();

            return _imageFilesSupport;
        }

        public string GetCommonFilesSupported()
        {
            if (!string.IsNullOrEmpty(_commonFilesSupport))
            {
                return _commonFilesSupport;
            }

            StringBuilder extensionStr = new StringBuilder();
            // All 49 keys go into this filter: the images and graphics, media and documents.
            foreach (var item in mimeTypeLookup.Keys.ToList())
            {
                extensionStr.AppendFormat("*.{0};", item);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(FTM.Shared.GlobalStrings.CommonFiles);
            sb.Append("|");
            sb.Append(extensionStr);

            _commonFilesSupport = sb.ToString();

            return _commonFilesSupport;
        }
        #endregion

    }
}
