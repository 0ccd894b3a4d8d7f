using System;

namespace landenex
{
    public static class Constants
    {
        // Pictures are saved as JPEG (FileIO.SavePictureToDisk), so a bare name gets this extension.
        public const string DEFAULT_PICTURE_NAME_EXTENSION = ".jpg";
        // The app's folder under external storage; the package name is appended below it.
        public const string PUBLICFOLDER = "landenex";
        public const string WILDCARD = "*.*";
    }

    // ROOT is the app's public folder; the other folders live under Downloads.
    public enum FILE_FOLDER
    {
        ROOT = 0,
        DOWNLOADS = 1,
    }

    public class FileElement
    {
        public string FileName { get; set; }
        public int FileFolder { get; set; }
        public string FileExtension { get; set; }
        public DateTime CreationTime { get; set; }
        public long FileSize { get; set; }
    }
}
