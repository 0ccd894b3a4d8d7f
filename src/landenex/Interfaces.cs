/*
 * Declares four contracts through which shared Xamarin.Forms code reaches device features: screen
 * brightness, system bars, GPS and Play Services checks (INative), push tokens, notifications and
 * badges (IPushNotification), a startable Wi-Fi service with permission checks (IWifiService), and
 * file, picture and image-processing storage (IFileIO). The file holds only signatures, so every
 * behaviour comes from the implementations that are handed in.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace landenex
{
    // The platform services that the Android head hands to the shared app (App.*Init).
    public interface INative
    {
        void SetBrightness(float brightness);
        float GetBrightness();
        int SystemBarsAppearance();
        int SystemBarsBehavior();
        void HideStatusBar(bool IsHide);
        void HideNavigationBar();
        void BringToFront();
        bool IsGpsAvailable { get; }
        void OpenLocationServiceSettings();
        bool IsPlayServicesAvailable();
    }

    /// <summary>
    /// GetToken and Subscribe are awaited, but RegisterNotification, CreateNotification and the two
    /// badge methods return nothing, so callers get no result from them.
    /// </summary>
    public interface IPushNotification
    {
        Task<string> GetToken();
        Task<bool> Subscribe(string serial);
        void RegisterNotification();
        void CreateNotification(string title, string message, int badge, string json_details_data);
        void ClearBadgeNumber();
        void SetBadgeNumber(int badge);
    }

    public interface IWifiService
    {
        bool IsStarted { get; }
        void Start();
        void Stop();
        bool KeepAlive();
        bool RequestFineLocation();
        void ShowApplicationSettings();
        bool IsBluetoothPermissionRequired();
    }

    public interface IFileIO
    {
        string GetDatabasePath(string filename);
        Task<bool> SavePictureToDisk(ImageSource source, string imageName);
        string GetPictureFromDisk(string imageName);
        void DeletePictureFromDisk(string imageName);
        void RenamePictureFile(string src, string dst);
        /// <summary>
        /// Lists the files of one FILE_FOLDER, and Constants.WILDCARD is used as the pattern when
        /// the caller gives none.
        /// </summary>
        Task<List<FileElement>> GetFilesInfo(FILE_FOLDER folder, string wildcard = Constants.WILDCARD);
        Task<FileElement> SaveFile(FILE_FOLDER folder, string fileName, byte[] bytes);
        Task<byte[]> ReadFile(FILE_FOLDER folder, string fileName);
        Task<bool> DeleteFile(FILE_FOLDER folder, string fileName);
        byte[] ReadDownloadedFile(string fileName);
        Task<byte[]> CaptureScreenAsync();
        Task<bool> SaveFileToDisk(string path, string fileName, byte[] bytes);
        /// <summary>
        /// Quality defaults to 100 when omitted, and the result comes back as an untyped object
        /// array.
        /// </summary>
        Task<object[]> ResizeImageByWidth(byte[] imageData, float width, int quality = 100);
        /// <summary>
        /// These overloads take the source image as an ImageSource, a Stream or a byte array, and
        /// each returns the resized image as bytes.
        /// </summary>
        Task<byte[]> ResizeImage(ImageSource source, float width, float height);
        Task<byte[]> ResizeImage(Stream stream, float width, float height);
        Task<byte[]> ResizeImage(byte[] imageData, float width, float height);
        Task<byte[]> ResizeImageSourceFromStream(ImageSource source, float width, float height);
        Task<byte[]> ImageToByteArray(ImageSource source);
        Task<string> ImageToBase64String(ImageSource source);
        Task<byte[]> BlankImage(Color color, float width, float height);
        Task<byte[]> GetRegionOfInterest(byte[] image, double X, double Y, double W, double H, Size preview);
    }
}
