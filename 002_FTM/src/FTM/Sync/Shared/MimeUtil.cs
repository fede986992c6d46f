/*
 * Maps file extensions to MIME types and back from one fixed table, and builds filter strings in
 * the Label|*.ext; form from it. InitLookup fills both maps through AddExtMimeType when the
 * singleton is first used. It also copies the extensions added before the audio and video entries
 * into the image list. Lookups are case-sensitive and use extensions without their dot, and both
 * filter strings are built once and cached.
 */
using FTM.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FTM.Sync.Shared
{
    public partial class MimeUtil
    {
        /// <summary>
        /// Extension without its dot, mapped to its MIME type.
        /// </summary>
        private readonly Dictionary<string, string> mimeTypeLookup =
            new Dictionary<string, string>();

        /// <summary>
        /// MIME type mapped to one extension; when several extensions share a type, the one added
        /// last wins.
        /// </summary>
        private readonly Dictionary<string, string> extTypeLookup =
            new Dictionary<string, string>();

        private readonly List<string> imageExtensions = new List<string>();

        public static MimeUtil Instance
        {
            get { return _instance.Value; }
        }

        private MimeUtil()
        {
            InitLookup();
        }

        private void AddExtMimeType(string ext, string mime)
        {
            mimeTypeLookup[ext] = mime;
            // txt and then text both map to application/x-plaintext, so the reverse entry ends as
            // text; likewise doc/docx ends as docx and mp4/m4v ends as m4v.
            extTypeLookup[mime] = ext;
        }

        private void InitLookup()
        {
            this.AddExtMimeType("bmp", "image/bmp");
            this.AddExtMimeType("gif", "image/gif");
            this.AddExtMimeType("jpeg", "image/jpeg");
            this.AddExtMimeType("jpg", "image/jpg");
            this.AddExtMimeType("jpe", "image/pjpeg");
            this.AddExtMimeType("png", "image/png");

            this.AddExtMimeType("tif", "image/tif");
            this.AddExtMimeType("tiff", "image/tiff");
            this.AddExtMimeType("pct", "application/pct");
            this.AddExtMimeType("pict", "application/pict");
            this.AddExtMimeType("pdf", "application/pdf");
            this.AddExtMimeType("psd", "application/psd");
            this.AddExtMimeType("raw", "application/raw");
            this.AddExtMimeType("wmf", "application/wmf");
            this.AddExtMimeType("emf", "application/emf");
            this.AddExtMimeType("pnt", "application/pnt");
            this.AddExtMimeType("mac", "application/mac");

            this.AddExtMimeType("psp", "application/psp");

            this.AddExtMimeType("ai", "application/ai");
            this.AddExtMimeType("eps", "application/eps");
            this.AddExtMimeType("indd", "application/indd");
            // Taken at this point, the copy covers the extensions from bmp to indd, including pdf
            // and psd, and none of those added below.
            imageExtensions.AddRange(mimeTypeLookup.Keys.ToList());

            this.AddExtMimeType("mp3", "application/mp3");
            this.AddExtMimeType("wav", "application/wav");
            this.AddExtMimeType("wma", "application/wma");
            AddExtMimeType("mpeg", "audio/mpeg");
            this.AddExtMimeType("avi", "application/avi");
            this.AddExtMimeType("flv", "application/flv");
            this.AddExtMimeType("mp4", "application/mp4");
            this.AddExtMimeType("m4v", "application/mp4");
            this.AddExtMimeType("mpg", "application/mpg");
            this.AddExtMimeType("mov", "application/mov");
            this.AddExtMimeType("rm", "application/rm");
            this.AddExtMimeType("wmv", "application/wmv");

            this.AddExtMimeType("txt", "application/x-plaintext");
            this.AddExtMimeType("text", "application/x-plaintext");
            this.AddExtMimeType("doc", "application/msword");
            this.AddExtMimeType("docx", "application/msword");
            this.AddExtMimeType("rtf", "application/rtf");
            this.AddExtMimeType("xls", "application/xls");
            this.AddExtMimeType("xlsx", "application/xlsx");
            this.AddExtMimeType("wpd", "application/wpd");
            this.AddExtMimeType("wps", "application/wps");
            this.AddExtMimeType("wks", "application/wks");
            this.AddExtMimeType("pub", "application/pub");

            this.AddExtMimeType("mcw", "application/mcw");
            this.AddExtMimeType("pages", "application/pages");

            this.AddExtMimeType("pps", "application/pps");
            this.AddExtMimeType("ppt", "application/ppt");
            this.AddExtMimeType("pptx", "application/pptx");
        }

        /// <summary>
        /// Only input that starts with a dot is looked up. .png gives image/png, while png,
        /// photo.png and .tar.gz all give the default, because the text after the dot must equal a
        /// key exactly.
        /// </summary>
        public string LookupMimeType(string fileExtension, string defaultMimeType = "text/plain")
        {
            string mimeType = defaultMimeType;

            var index = fileExtension.IndexOf('.');
            if (index != -1)
            {
                if (index == 0)
                {
                    var ext = fileExtension.Substring(1);
                    if (mimeTypeLookup.ContainsKey(ext))
                    {
                        mimeType = mimeTypeLookup[ext];
                    }
                }
            }

            return mimeType;
        }

        public string LookupExtensionFromRegistry(string contentType)
        {
            // Reads the Extension value under HKEY_CLASSES_ROOT for this content type; a missing
            // key or value gives an empty string.
            using (var key = Microsoft.Win32.Registry.ClassesRoot
                .OpenSubKey(@"MIME\Database\Content Type\" + contentType, false))
            {
                return key?.GetValue("Extension", null)?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// image/jpeg gives .jpeg; an unknown type gives an empty string.
        /// </summary>
        public string LookupExtension(string contentType)
        {
            if (extTypeLookup.ContainsKey(contentType))
            {
                return $".{extTypeLookup[contentType]}";
            }

            return string.Empty;
        }

        /// <param name="fileExtension"><example>.png</example></param>
        public string GetSubTypeByExtension(string fileExtension)
        {
            // Blank input and unknown extensions come back unchanged, and the leading dot is
            // optional. .jpe gives pjpeg, and png gives png.
            if (String.IsNullOrWhiteSpace(fileExtension))
                return fileExtension;

            var ext = fileExtension;
            if (fileExtension.IndexOf('.') == 0)
            {
                ext = fileExtension.Substring(1);
            }

            if (!mimeTypeLookup.ContainsKey(ext))
            {
                return fileExtension;
            }

            var parts = mimeTypeLookup[ext].Split('/');
            if (parts.Length == 2)
            {
                return parts[1];
            }

            return fileExtension;
        }

        private string _imageFilesSupport;
        /// <summary>
        /// Caches its first result: the ImageFiles text, a bar, then one *.ext; pattern for each
        /// image extension, ending with a semicolon.
        /// </summary>
        public string GetImageFileSupported()
        {
            if (!String.IsNullOrEmpty(_imageFilesSupport))
                return _imageFilesSupport;

            var patterns = new StringBuilder();

            foreach (var ext in imageExtensions)
            {
                patterns.AppendFormat("*.{0};", ext);
            }

            var sb = new StringBuilder();
            sb.Append(GlobalStrings.ImageFiles);
            sb.Append("|");
            sb.Append(patterns);

            _imageFilesSupport =  sb.ToString();
            return _imageFilesSupport;
        }

        private string _commonFilesSupport;
        /// <returns>Common Files + all supported file formats</returns>
        public string GetCommonFilesSupported()
        {
            if (!String.IsNullOrEmpty(_commonFilesSupport))
                return _commonFilesSupport;

            var patterns = new StringBuilder();

            foreach (var ext in mimeTypeLookup.Keys.ToList())
            {
                patterns.AppendFormat("*.{0};", ext); 
            }

            var sb = new StringBuilder();
            sb.Append(GlobalStrings.CommonFiles);
            sb.Append("|");
            sb.Append(patterns);

            this._commonFilesSupport = sb.ToString();
            return this._commonFilesSupport;
        }

        #region Singleton Instance
        private static Lazy<MimeUtil> _instance = new Lazy<MimeUtil>(() => new MimeUtil(), true);
        #endregion
    }
}
