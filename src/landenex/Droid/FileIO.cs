/*
 * Provides the Android file and image service: it stores pictures as JPEG files in the app's
 * personal folder, reads, writes, lists and deletes byte files in one of two external folders, and
 * converts, resizes, crops and screenshots images into JPEG byte arrays. The picture methods share
 * one naming rule: a name without an extension gets Constants.DEFAULT_PICTURE_NAME_EXTENSION
 * appended before it is joined to the personal folder, so saving, finding, deleting and renaming a
 * bare name all reach the same file. Methods taking a FILE_FOLDER use GetPublicFolder for ROOT and
 * the public Downloads folder for any other value, and do their disk work inside Task.Run. Many
 * file methods swallow every exception and report failure as false, null or an empty list, while
 * several image methods let exceptions propagate. The only shared state is the application context
 * taken at construction, which the image source handlers need in order to load images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Xml;
using Platform = Xamarin.Essentials.Platform;
using Path = System.IO.Path;
using Environment = System.Environment;
using View = Android.Views.View;
using Activity = Android.App.Activity;
using Color = Xamarin.Forms.Color;
using Xamarin.Forms.Platform.Android;
using Android.App;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Internals;
using Android.Graphics.Drawables;
using landenex;

[assembly: Xamarin.Forms.Dependency(typeof(landenex.Droid.FileIO))]
namespace landenex.Droid
{
    /// <summary>
    /// Registered above as the Xamarin.Forms dependency for IFileIO, so shared code resolves this
    /// class through DependencyService.
    /// </summary>
    public class FileIO : IFileIO
    {
        /// <summary>
        /// Application context from Xamarin.Essentials, read once in the constructor and passed to
        /// every LoadImageAsync call.
        /// </summary>
        Context _Context;

        public FileIO()
        {
            _Context = Platform.AppContext;

        }

        /// <summary>
        /// Only builds the path under the personal folder; it neither checks for nor creates the
        /// file.
        /// </summary>
        public string GetDatabasePath(string filename)
        {
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), filename);
        }

        public async Task<bool> SavePictureToDisk(ImageSource source, string imageName)
        {
            try
            {
                string pictures = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // A name such as "photo" becomes "photo" plus the default extension, while
                // "photo.png" is kept as given.
                if (string.IsNullOrEmpty(Path.GetExtension(imageName)))
                {
                    imageName += Constants.DEFAULT_PICTURE_NAME_EXTENSION;
                }

                var filePath = System.IO.Path.Combine(pictures, imageName);

                // The picture is loaded before the old file is touched, so a source that fails to
                // load leaves the previous picture in place.
                var bitmap = await new StreamImagesourceHandler().LoadImageAsync(source, _Context);
                if (bitmap == null)
                {
                    return false;
                }

                // The old file is deleted first because FileMode.OpenOrCreate does not truncate,
                // so a shorter new JPEG written over a longer file would leave its old trailing
                // bytes behind.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                using (FileStream fs = new FileStream(filePath, FileMode.OpenOrCreate))
                {
                    // The content is always JPEG at quality 60, whatever extension the name
                    // carries.
                    await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 60, fs);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Returns the full path when the file exists and null otherwise, so callers can test for
        /// null before loading it.
        /// </summary>
        public string GetPictureFromDisk(string imageName)
        {
            string picturePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (string.IsNullOrEmpty(Path.GetExtension(imageName)))
            {
                imageName += Constants.DEFAULT_PICTURE_NAME_EXTENSION;
            }

            var filePath = Path.Combine(picturePath, imageName);
            if (File.Exists(filePath))
            {
                return filePath;
            }
            return null;
        }

        /// <summary>
        /// A missing file is ignored, and any delete failure is thrown to the caller.
        /// </summary>
        public void DeletePictureFromDisk(string imageName)
        {
            string picturePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (string.IsNullOrEmpty(Path.GetExtension(imageName)))
            {
                imageName += Constants.DEFAULT_PICTURE_NAME_EXTENSION;
            }

            var filePath = Path.Combine(picturePath, imageName);

            if (File.Exists(filePath))
                File.Delete(filePath);
        }

        /// <summary>
        /// Nothing happens when the source is missing; all errors after that point are swallowed.
        /// </summary>
        public void RenamePictureFile(string src, string dst)
        {
            string picturePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (string.IsNullOrEmpty(Path.GetExtension(src)))
            {
                src += Constants.DEFAULT_PICTURE_NAME_EXTENSION;
            }

            var filePath = Path.Combine(picturePath, src);
            if (File.Exists(filePath))
            {
                try
                {
                    if (string.IsNullOrEmpty(Path.GetExtension(dst)))
                    {
                        dst += Constants.DEFAULT_PICTURE_NAME_EXTENSION;
                    }
                    var dstFilePath = Path.Combine(picturePath, dst);
                    // An existing destination is kept, and so is the source: a rename onto a taken
                    // name changes nothing.
                    if (!File.Exists(dstFilePath))
                    {
                        // Copy then delete: if the delete fails after the copy succeeds, both
                        // files remain and no error is reported.
                        File.Copy(filePath, dstFilePath);
                        File.Delete(filePath);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Lists matching files in the chosen folder and every subfolder, oldest creation time
        /// first; FileName holds only the bare name, so files in subfolders lose their relative
        /// path. A missing folder makes enumeration throw, which returns an empty list.
        /// </summary>
        public async Task<List<FileElement>> GetFilesInfo(FILE_FOLDER folder, string wildcard = Constants.WILDCARD)
        {

            try
            {
                List<FileElement> list = await Task.Run(() =>
                {
                    var directory = folder == FILE_FOLDER.ROOT ? GetPublicFolder() : GetPublicFolderGlobalAccess();
                    return new DirectoryInfo(directory).EnumerateFiles(wildcard, SearchOption.AllDirectories).OrderBy(x => x.CreationTime).Select(
                        x => new FileElement
                        {
                            FileName = x.Name,
                            FileFolder = (int)folder,
                            FileExtension = x.Extension,
                            CreationTime = x.CreationTime,
                            FileSize = x.Length,
                        }).ToList();
                });

                return list;
            }
            catch (Exception)
            {
                return new List<FileElement>();
            }

        }

        /// <summary>
        /// Creates the folder when needed and overwrites any file of the same name, then describes
        /// the written file; it returns null on any error.
        /// </summary>
        public async Task<FileElement> SaveFile(FILE_FOLDER folder, string fileName, byte[] bytes)
        {
            FileElement result = null;
            try
            {

                result = await Task.Run(() =>
                {
                    string docs = folder == FILE_FOLDER.ROOT ? GetPublicFolder() : GetPublicFolderGlobalAccess();
                    var filePath = System.IO.Path.Combine(docs, fileName);
                    var folderFile = new Java.IO.File(docs);
                    if (!folderFile.Exists())
                    {
                        folderFile.Mkdirs();
                    }
                    var file = new Java.IO.File(folderFile, fileName);
                    File.WriteAllBytes(file.Path, bytes);
                    // The existence check confirms the write before the file's size and creation
                    // time are read back.
                    if (File.Exists(filePath))
                    {
                        var fileInfo = new System.IO.FileInfo(filePath);
                        return (new FileElement
                        {
                            FileName = fileInfo.Name,
                            FileFolder = (int)folder,
                            CreationTime = fileInfo.CreationTime,
                            FileExtension = fileInfo.Extension,
                            FileSize = fileInfo.Length
                        });
                    }

                    // Still null here, because the outer result is assigned only after this task
                    // completes.
                    return result;
                });
                return result;
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Returns the whole file, or null when it is missing or reading fails.
        /// </summary>
        public async Task<byte[]> ReadFile(FILE_FOLDER folder, string fileName)
        {
            byte[] result = null;
            try
            {

                result = await Task.Run(() =>
                {
                    var docs = folder == FILE_FOLDER.ROOT ? GetPublicFolder() : GetPublicFolderGlobalAccess();
                    var folderFile = new Java.IO.File(docs);
                    var file = new Java.IO.File(folderFile, fileName);
                    if (file.Exists())
                    {
                        var data = File.ReadAllBytes(file.Path);

                        return data;
                    }
                    return null;
                });
                return result;
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// A file that is already missing counts as deleted and gives true; false comes only from a
        /// failed Java delete or an exception.
        /// </summary>
        public async Task<bool> DeleteFile(FILE_FOLDER folder, string fileName)
        {
            try
            {

                var result = await Task.Run(() =>
                {
                    var docs = folder == FILE_FOLDER.ROOT ? GetPublicFolder() : GetPublicFolderGlobalAccess();
                    var folderFile = new Java.IO.File(docs);
                    var file = new Java.IO.File(folderFile, fileName);
                    if (file.Exists())
                    {
                        return file.Delete();
                    }
                    return true;
                });
                return result;
            }
            catch (Exception)
            {

            }
            return false;
        }


        /// <summary>
        /// Resolves to the external storage root, then the Constants.PUBLICFOLDER folder, then a
        /// subfolder named after the app's package name.
        /// </summary>
        string GetPublicFolder()
        {
            var publicFolder = System.IO.Path.Combine(
                System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path,
                 Constants.PUBLICFOLDER), _Context.PackageName);

            return publicFolder;
        }

        /// <summary>
        /// The device's shared public Downloads directory, used for every FILE_FOLDER value other
        /// than ROOT.
        /// </summary>
        string GetPublicFolderGlobalAccess()
        {
            var result = Android.OS.Environment.GetExternalStoragePublicDirectory(
                Android.OS.Environment.DirectoryDownloads).AbsolutePath;


            return result;
        }

        /// <summary>
        /// Synchronous counterpart of ReadFile for the Downloads folder, returning null when the
        /// file is missing or unreadable.
        /// </summary>
        public byte[] ReadDownloadedFile(string fileName)
        {
            byte[] result = null;
            try
            {

                var downloads = GetPublicFolderGlobalAccess();
                var folderFile = new Java.IO.File(downloads);
                var file = new Java.IO.File(folderFile, fileName);
                if (file.Exists())
                {
                    result = System.IO.File.ReadAllBytes(file.Path);
                }
            }
            catch (Exception)
            {

            }
            return result;
        }



        /// <summary>
        /// Despite the name, the path is built under GetPublicFolder and not under Downloads.
        /// </summary>
        string GetDownloadPath(string fileName)
        {
            return System.IO.Path.Combine(GetPublicFolder(), fileName);
        }

        /// <summary>
        /// Returns full paths of all files under GetPublicFolder, including subfolders, and throws
        /// if that folder does not exist.
        /// </summary>
        List<string> GetFilesFromDownload()
        {
            List<string> result;
            result = Directory.GetFiles(GetPublicFolder(), Constants.WILDCARD, SearchOption.AllDirectories).ToList();

            return result;

        }

        /// <summary>
        /// Returns a JPEG of the current activity's window, or null when no activity is current.
        /// </summary>
        public async Task<byte[]> CaptureScreenAsync()
        {
            return await Task.Run(MainImageViewScreenshot);

        }



        /// <summary>
        /// Writes to any given directory, creating it when needed and overwriting an existing file;
        /// it returns false instead of throwing.
        /// </summary>
        public async Task<bool> SaveFileToDisk(string path, string fileName, byte[] bytes)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var filePath = System.IO.Path.Combine(path, fileName);
                    var folder = new Java.IO.File(path);
                    if (!folder.Exists())
                    {
                        folder.Mkdirs();
                    }
                    var file = new Java.IO.File(folder, fileName);
                    File.WriteAllBytes(file.Path, bytes);

                    return true;
                }
                catch (Exception)
                {

                }
                return false;
            });

        }

        /// <summary>
        /// Draws the window's decor view into a bitmap of its current size and converts that bitmap
        /// through its TypeDescriptor converter.
        /// </summary>
        async Task<byte[]> GetScreenAsync()
        {
            return await Task.Run(() =>
            {
                Activity activity = Platform.CurrentActivity;
                if (activity == null)
                    return null;

                var view = activity.Window.DecorView;
                // Rgb565 keeps no alpha and starts every pixel black, so the white fill covers
                // areas the view leaves undrawn when it has no background.
                var bitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Rgb565);
                var canvas = new Canvas(bitmap);
                var background = view.Background;
                if (background != null)
                    background.Draw(canvas);
                else
                    canvas.DrawColor(Android.Graphics.Color.White);

                view.Draw(canvas);

                return (byte[])TypeDescriptor.GetConverter(bitmap).ConvertTo(bitmap, typeof(byte[]));
            });
        }

        /// <summary>
        /// Scales to a target width while keeping the aspect ratio, and returns the JPEG bytes
        /// together with the new height as a float. For example, 1200x800 with targetWidth 300
        /// gives ratio 4 and height 200.
        /// </summary>
        public async Task<object[]> ResizeImageByWidth(byte[] imageData, float targetWidth, int quality = 100)
        {
            var bmp = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            var sourceHeight = bmp.Height;

            // Integer width divided by a float width gives float division, so the ratio keeps its
            // fractional part.
            float ratio = bmp.Width / targetWidth;
            float proportion = (sourceHeight / ratio);
            float width = targetWidth;
            float height = proportion;


            byte[] data = null;
            // Sizes are truncated, so a height of 199.8 becomes 199; filter false means no
            // smoothing when scaling.
            var bitmap = Bitmap.CreateScaledBitmap(bmp, (int)width, (int)height, false);

            using (MemoryStream ms = new MemoryStream())
            {
                await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, quality, ms);


                data = ms.ToArray();
            }

            object[] result = new object[] { data, proportion };


            return result;
        }

        /// <summary>
        /// Any failure returns null, including a source type GetHandler does not recognise, whose
        /// null handler fails on the load call.
        /// </summary>
        public async Task<byte[]> ResizeImage(ImageSource source, float width, float height)
        {
            try
            {

                var bmp = await GetHandler(source).LoadImageAsync(source, _Context);

                using (var bitmap = Bitmap.CreateScaledBitmap(bmp, (int)width, (int)height, false))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                        return ms.ToArray();
                    }
                }

            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Has no catch, so decode or scaling failures reach the caller; the stream is decoded from
        /// its current position.
        /// </summary>
        public async Task<byte[]> ResizeImage(Stream imageData, float width, float height)
        {
            var bitmap = Bitmap.CreateScaledBitmap(BitmapFactory.DecodeStream(imageData), (int)width, (int)height, false);

            using (MemoryStream ms = new MemoryStream())
            {
                await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The same scaling as the other overloads, starting from encoded bytes; any failure
        /// returns null.
        /// </summary>
        public async Task<byte[]> ResizeImage(byte[] imageData, float width, float height)
        {
            try
            {
                var bmp = await BitmapFactory.DecodeByteArrayAsync(imageData, 0, imageData.Length);
                var bitmap = Bitmap.CreateScaledBitmap(bmp, (int)width, (int)height, false);

                using (MemoryStream ms = new MemoryStream())
                {
                    await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                    return ms.ToArray();
                }


            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Always uses the stream handler whatever the source type, and scales with filtering on,
        /// unlike the other resize methods. A source that loads as null gives null.
        /// </summary>
        public async Task<byte[]> ResizeImageSourceFromStream(ImageSource source, float width, float height)
        {
            try
            {

                var handler = new StreamImagesourceHandler();
                var s = await handler.LoadImageAsync(source, _Context);

                if (s != null)
                {
                    // The scaled bitmap is disposed after compression, while the loaded source
                    // bitmap is not.
                    using (var bitmap = Bitmap.CreateScaledBitmap(s, (int)width, (int)height, true))
                    {
                        using (var ms = new MemoryStream())
                        {
                            await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);


                            return ms.ToArray();

                        }
                    }
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Re-encodes the image at full size as quality-100 JPEG, returning null on any failure.
        /// </summary>
        public async Task<byte[]> ImageToByteArray(ImageSource source)
        {

            try
            {
                var bmp = await GetHandler(source).LoadImageAsync(source, _Context);

                using (var ms = new MemoryStream())
                {
                    await bmp.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                    return ms.ToArray();
                }
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Same encoding as ImageToByteArray, but with no catch, so load failures reach the caller.
        /// </summary>
        public async Task<string> ImageToBase64String(ImageSource source)
        {
            var bmp = await GetHandler(source).LoadImageAsync(source, _Context);

            using (var ms = new MemoryStream())
            {
                await bmp.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                return Convert.ToBase64String(ms.ToArray());


            }
        }


        /// <summary>
        /// Produces a solid-colour JPEG of the given size; Rgb565 drops alpha, so a translucent
        /// colour comes out opaque.
        /// </summary>
        public async Task<byte[]> BlankImage(Color color, float width, float height)
        {
            var bitmap = Bitmap.CreateBitmap((int)width, (int)height, Bitmap.Config.Rgb565);
            // Use Paint for colouring the Bitmap
            new Canvas(bitmap).DrawPaint(new Paint { Color = color.ToAndroid() });

            using (var ms = new MemoryStream())
            {
                await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, ms);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Maps a URI, file or stream source to its matching Android handler; any other source type
        /// returns null.
        /// </summary>
        IImageSourceHandler GetHandler(ImageSource source)
        {
            IImageSourceHandler handler = null;
            if (source is UriImageSource)
            {
                handler = new ImageLoaderSourceHandler();
            }
            else if (source is FileImageSource)
            {
                handler = new FileImageSourceHandler();
            }
            else if (source is StreamImageSource)
            {
                handler = new StreamImagesourceHandler();
            }
            return handler;
        }

        /// <summary>
        /// Unlike GetScreenAsync, this path uses the view's measured size, adds no white fill and
        /// compresses at quality 50.
        /// </summary>
        private byte[] MainImageViewScreenshot()
        {
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
            if (activity == null)
                return null;

            var _mainImageView = activity.Window.DecorView;


            var bitmap = GetViewBitmap(_mainImageView);


            using (var stream = new MemoryStream())
            {
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 50, stream);
                return stream.ToArray();
            }

        }

        /// <summary>
        /// Flattens the pixels row by row into three bytes each and drops alpha, so a 2x2 bitmap
        /// gives 12 bytes.
        /// </summary>
        byte[] BitmapToByteArray( Bitmap bmp)
        {
            // Get每一個像素

            List<byte> p = new List<byte>();

            // 對於每一行

            for (int y = 0; y < bmp.Height; y++)
            {

                // 對於每一列

                for (int x = 0; x < bmp.Width; x++)
                {

                    // 獲取第y行，第x列的像素的color

                    var color = new Android.Graphics.Color(bmp.GetPixel(x, y));

                    // 它的rgb分別加入List集合

                    p.AddRange(new byte[] { color.R, color.G, color.B });

                }

            }

            // Reads one pixel per call, so the cost grows with width times height.
            return p.ToArray();
        }
        /// <summary>
        /// Maps a rectangle given in preview coordinates onto the full image and returns that crop
        /// as a quality-50 JPEG.
        /// </summary>
        public async Task<byte[]> GetRegionOfInterest(byte[] data, double X,double Y,double W,double H,Size preview)
        {
            var bmp = BitmapFactory.DecodeByteArray(data, 0, data.Length);

            // Size holds doubles, so these are fractional scale factors. For example, a 1920x1080
            // image with a 960x540 preview gives 2 on each axis, and X=100, Y=50, W=200, H=100
            // becomes a crop at 200,100 of size 400x200.
            var wfactor = bmp.Width / preview.Width;
            var hfactor = bmp.Height / preview.Height;


            int x = (int)(X * wfactor);
            int y = (int)(Y * hfactor);

            int w = (int)(W * wfactor);
            int h = (int)(H * hfactor);

            // With no catch here, a rectangle reaching outside the bitmap makes CreateBitmap throw
            // to the caller.
            var bitmap = Bitmap.CreateBitmap(bmp,x,y,w,h);

            using (MemoryStream ms = new MemoryStream())
            {
                await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, 50, ms);


                return ms.ToArray();
            }
        }



        /// <summary>
        /// Uses the measured size, draws the background when present and then the view on top;
        /// areas neither one covers stay black in Rgb565.
        /// </summary>
        Bitmap GetViewBitmap(View v)
        {
            Bitmap bitmap = Bitmap.CreateBitmap(v.MeasuredWidth, v.MeasuredHeight, Bitmap.Config.Rgb565);


            Canvas c = new Canvas(bitmap);
            Drawable bgDrawable = v.Background;
            if (bgDrawable != null)
                bgDrawable.Draw(c);

            v.Draw(c);


            return bitmap;
        }
    }

}
