/*
 * Lets the user pick several media items with the system picker and turns each returned content
 * URI into a SyncFileInfo with its path, id, size and media type. GetFileSelected passes each URI
 * to getFile, which first asks the URI's own provider and then the MediaStore tables. The other
 * members move file bytes in chunks through two instance streams. OutputStream is read with
 * OpenOutputStream, ReadOutputStream and CloseOutputStream, and InputStream is filled with
 * CreateInputStream, WriteInputStream and then CloseInputStream or RemoveInputStream. Written
 * files go under the public Pictures, Music or Movies directory and are announced with the
 * broadcast built in registFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Java.IO;
using Java.Lang;
using Xamarin.Essentials;
using File = Java.IO.File;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.android.MultiFileSelector))]
namespace EvleNia.android
{
    /// <summary>
    /// Keeps at most one stream of each kind open at a time, because opening either kind first
    /// closes the earlier one of that kind, so callers must finish one transfer before starting the
    /// next.
    /// </summary>
    public class MultiFileSelector : IMultiFileSelector
    {
        #region internal properties

        /// <summary>
        /// The file being written chunk by chunk. It is opened by CreateInputStream and released by
        /// CloseInputStream or RemoveInputStream.
        /// </summary>
        private FileStream InputStream;
        /// <summary>
        /// The file being read chunk by chunk. It is opened read-only by OpenOutputStream and
        /// released by CloseOutputStream.
        /// </summary>
        private FileStream OutputStream;
        #endregion internal properties

        #region methods for other app
        /// <summary>
        /// Starts the system chooser and returns at once. The picked items come back to the current
        /// activity's result callback under request code 7075, and GetFileSelected is what parses
        /// such a result Intent.
        /// </summary>
        public void SelectFile(string title)
        {
            try
            {
                var activity = Platform.CurrentActivity;
        
                Intent intent = new Intent(Intent.ActionGetContent);
                // The broad type is needed for ExtraMimeTypes to apply, and that extra narrows the
                // choice to video, audio and image.
                intent.SetType("*/*");
                string[] mimetypes = { "video/*", "audio/*", "image/*" };
                intent.PutExtra(Intent.ExtraMimeTypes, mimetypes);
                // With several items allowed, the result may carry them in ClipData instead of
                // Data, and GetFileSelected handles both forms.
                intent.PutExtra(Intent.ExtraAllowMultiple, true);
                intent.PutExtra(Intent.ExtraLocalOnly, true);
                // Openable limits the offer to items whose content can be opened as a stream
                // through the content resolver.
                intent.AddCategory(Intent.CategoryOpenable);
                activity.StartActivityForResult(
                    Intent.CreateChooser(intent, title),
                    7075);
            }
            catch (System.Exception ex)
            {
                // A failure is only logged, so the caller gets no result and no error.
                System.Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// A multi-item result is read from ClipData, and a single item from Data. Any URI that
        /// getFile cannot resolve is dropped, so the list can be shorter than the selection, and it
        /// is empty when data is null.
        /// </summary>
        public List<SyncFileInfo> GetFileSelected(Intent data)
        {
            var files = new List<SyncFileInfo>();
            if (data != null)
            {
                var clipData = data.ClipData;
                if (clipData != null)
                {
                    for (int i = 0; i < clipData.ItemCount; i++)
                    {
                        var uri = clipData.GetItemAt(i).Uri;
                        var item = getFile(uri);
                        if (item != null)
                        {
                            // Each entry keeps the picker's URI string next to the resolved file
                            // path.
                            item.Uri = uri.ToString();
                            files.Add(item);
                        }
                    }
                }
                else
                {
                    var uri = data.Data;
                    var item = getFile(uri);
                    if (item != null)
                    {
                        item.Uri = uri.ToString();
                        files.Add(item);
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Turns a file into a file-scheme URI and resolves it the same way as a picked item.
        /// </summary>
        SyncFileInfo getFile(File f)
        {
            return getFile(Android.Net.Uri.FromFile(f));
        }
        /// <summary>
        /// Parses the string as a URI and resolves it the same way as a picked item.
        /// </summary>
        SyncFileInfo getFile(string f)
        {
            return getFile(Android.Net.Uri.Parse(f));
        }

        /// <summary>
        /// Returns a SyncFileInfo only when a file path was found and the MIME type of the URI
        /// matched image, audio or video. Every other outcome, including any exception, gives null.
        /// </summary>
        SyncFileInfo getFile(Android.Net.Uri uri)
        {
            try
            {
                var fileInfo = new SyncFileInfo();
                var context = Platform.AppContext;
                Android.Database.ICursor cursor = null;
                // With a null projection the provider returns all of its columns, so the path
                // column below is found only if this provider exposes it.
                cursor = context.ContentResolver.Query(uri, null, null, null, null);
                var idx = -1;
                if (cursor != null)
                {
                    // Only the first row is read, since a single document URI is expected to match
                    // one row.
                    cursor.MoveToFirst();
                    idx = cursor.GetColumnIndex(MainActivity.sFILESELECTED05);
                    // If the path column is missing, idx stays -1 and the document-id fallback
                    // below runs.
                    if (idx != -1)
                    {
                        //파일 존재
                        fileInfo.FullName = cursor.GetString(idx);
                        fileInfo.FileID = cursor.GetInt(cursor.GetColumnIndex(MainActivity.sFILESELECTED02));
                    }
                    cursor.Close();
                }

                // This fallback is for document URIs whose provider gives no path column. It maps
                // the document id onto a MediaStore row instead.
                if (idx == -1)
                {
                    //android 4.x 이후 경로 가져오기
                    Android.Database.ICursor content = null;
                    // Reading the id can throw for a URI that is not a document, and that ends in
                    // the catch and returns null.
                    var docId = DocumentsContract.GetDocumentId(uri);
                    var auth = uri.Authority;
                    // This branch does nothing, so FullName stays null and the method returns
                    // null.
                    if (auth == MainActivity.sFILESELECTED03)
                    {
                        //로컬일 경우
                    }
                    else if (auth == MainActivity.sFILESELECTED04)
                    {
                        //파일 탐색기
                        var id = docId.Split(':');

                        if (id.Length > 1)
                        {
                            var type = id[0];
                            var realId = id[1];
                            //store TYPE
                            Android.Net.Uri contentInternalUri = null;
                            Android.Net.Uri contentExternalUri = null;
                            var selection = MainActivity.sFILESELECTED08;
                            string[] columns = null;
                            // The type is lowercased before it is compared, so a type in mixed
                            // case still matches its media table.
                            switch (type.ToLower())
                            {
                                case MainActivity.sFILESELECTED06:
                                    {
                                        contentInternalUri = MediaStore.Images.Media.InternalContentUri;
                                        contentExternalUri = MediaStore.Images.Media.ExternalContentUri;
                                        selection = MainActivity.sFILESELECTED07;
                                        columns = new string[] { MainActivity.sFILESELECTED05, MainActivity.sFILESELECTED02 };
                                        break;
                                    }
                                case MainActivity.sFILESELECTED09:
                                    {
                                        contentInternalUri = MediaStore.Video.Media.InternalContentUri;
                                        contentExternalUri = MediaStore.Video.Media.ExternalContentUri;
                                        selection = MainActivity.sFILESELECTED07;
                                        columns = new string[] { MainActivity.sFILESELECTED05, MainActivity.sFILESELECTED02 };
                                        break;
                                    }
                                case MainActivity.sFILESELECTED10:
                                    {
                                        contentInternalUri = MediaStore.Audio.Media.InternalContentUri;
                                        contentExternalUri = MediaStore.Audio.Media.ExternalContentUri;
                                        selection = MainActivity.sFILESELECTED07;
                                        columns = new string[] { MainActivity.sFILESELECTED05, MainActivity.sFILESELECTED02 };
                                        break;
                                    }
                            }

                            // The internal media table is searched first, with the row id bound
                            // into the selection argument.
                            content = context.ContentResolver.Query(
                                    contentInternalUri,
                                    columns,
                                    selection,
                                    new string[] { realId }, null);

                            // The external table is tried only when the internal one gave no rows.
                            if (content.Count == 0)
                            {
                                content.Close();
                                content = context.ContentResolver.Query(
                                    contentExternalUri,
                                    columns,
                                    selection,
                                    new string[] { realId }, null);
                            }

                            // This throws if the path column is absent, and the catch then turns
                            // that into a null result.
                            var colidx = content.GetColumnIndexOrThrow(columns[0]);

                            content.MoveToFirst();
                            // FileID and FullName come from the first matching row of whichever
                            // table answered.
                            fileInfo.FileID = content.GetInt(content.GetColumnIndex(MainActivity.sFILESELECTED02));
                            fileInfo.FullName = content.GetString(colidx);
                            content.Close();
                        }
                    }
                }

                // The media kind comes from a substring test on the lowercased MIME type that the
                // resolver reports for the original URI, and the first of image, audio and video
                // that matches wins.
                if (fileInfo.FullName != null)
                {
                    var mime = context.ContentResolver.GetType(uri).ToLower();
                    if (mime.IndexOf(MainActivity.sFILESELECTED06) >= 0)
                    {
                        //pic
                        fileInfo.Mime = SyncFileType.image;
                    }
                    else if (mime.IndexOf(MainActivity.sFILESELECTED10) >= 0)
                    {
                        //music
                        fileInfo.Mime = SyncFileType.audio;
                    }
                    else if (mime.IndexOf(MainActivity.sFILESELECTED09) >= 0)
                    {
                        fileInfo.Mime = SyncFileType.video;
                    }
                    if (fileInfo.Mime != SyncFileType.non)
                    {
                        // Name, extension, size and directory are read from the file system, so a
                        // path that no longer exists makes Length throw, and the catch returns
                        // null.
                        var fi = new System.IO.FileInfo(fileInfo.FullName);
                        fileInfo.FileName = fi.Name;
                        fileInfo.Extension = fi.Extension;
                        fileInfo.FileSize = fi.Length;
                        fileInfo.Directory = fi.DirectoryName;
                        return fileInfo;
                    }
                }
            }
            catch (System.Exception e)
            {
                // The error is logged with a prefix, and the item is then skipped by the callers.
                System.Console.WriteLine(MainActivity.sFILESELECTED11 + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the path exists and the opened file is non-empty. A stream opened
        /// on an empty file stays assigned even though the method returns false.
        /// </summary>
        public bool OpenOutputStream(string path)
        {
            var r = false;
            try
            {
                // Any stream already open is closed first, so two reads never overlap on one
                // instance.
                CloseOutputStream();
                if (System.IO.File.Exists(path))
                {
                    OutputStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    if (OutputStream != null)
                    {
                        if (OutputStream.Length > 0)
                            r = true;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return r;
        }

        /// <summary>
        /// Calling this is harmless when nothing is open, and close errors are swallowed.
        /// </summary>
        public void CloseOutputStream()
        {
            try
            {
                if (OutputStream != null)
                {
                    OutputStream.Close();
                    OutputStream = null;
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Reads exactly count bytes starting at index, or returns null when the range passes the
        /// end. For example, with a 100-byte file, index 90 and count 20 give 110, which is more
        /// than 100, so the result is null. The last chunk must therefore be asked for with its
        /// exact remaining size.
        /// </summary>
        public async Task<byte[]> ReadOutputStream(long index, int count)
        {
            byte[] r = null;
            try
            {

                if ((OutputStream != null) && (index + count <= OutputStream.Length))
                {
                    r = new byte[count];
                    // The position is set on every call, so chunks can be requested in any order.
                    OutputStream.Position = index;
                    await OutputStream.ReadAsync(r, 0, count).ConfigureAwait(false);
                }
                else
                {
                    r = null;
                }
            }
            catch (System.Exception)
            {
                r = null;
            }

            return r;
        }

        /// <summary>
        /// Opens a new file for chunked writing at the path savePath builds. It returns false when
        /// that path escapes the base directory, when the file already exists, or when opening
        /// fails.
        /// </summary>
        public bool CreateInputStream(string collectionName, string filename, SyncFileType fileType)
        {
            var r = false;
            try
            {
                // Any earlier write stream is closed first, without a broadcast.
                CloseInputStream();

                var path = savePath(collectionName, filename, fileType);
                // An existing file is never overwritten here, so a repeated transfer of the same
                // name fails until the old file is removed.
                if (path != null && !System.IO.File.Exists(path))
                {
                    InputStream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    if (InputStream != null)
                    {
                        r = true;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return r;
        }
        /// <summary>
        /// Discards an unfinished transfer. The stream is closed, the file is deleted, and the
        /// broadcast tells listeners that the path has changed.
        /// </summary>
        public void RemoveInputStream()
        {
            try
            {
                if (InputStream != null)
                {
                    // The path is captured before Close, because the stream is set to null right
                    // after.
                    var path = InputStream.Name;

                    InputStream.Close();
                    InputStream = null;

                    var f = new Java.IO.File(path);
                    f.Delete();
                    registFile(f);
                }
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Ends a transfer and keeps the file. Only when withBroadcast is true is the new file
        /// announced through registFile.
        /// </summary>
        public void CloseInputStream(bool withBroadcast = false)
        {
            try
            {
                if (InputStream != null)
                {
                    var path = InputStream.Name;

                    InputStream.Close();
                    InputStream = null;
                    if (withBroadcast)
                    {
                        var f = new Java.IO.File(path);
                        registFile(f);
                        f.Dispose();
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Writes count bytes from data at the given offset. Because the position is set on each
        /// call, chunks may arrive out of order, and writing past the current end extends the file.
        /// Returns false when no stream is open or the write fails.
        /// </summary>
        public async Task<bool> WriteInputStream(long index, int count, byte[] data)
        {
            var r = false;
            try
            {

                if (InputStream != null)
                {
                    InputStream.Position = index;
                    await InputStream.WriteAsync(data, 0, count).ConfigureAwait(false);
                    r = true;
                }
            }
            catch (System.Exception)
            {
            }
            return r;
        }
        /// <summary>
        /// Sends a broadcast whose action is held in MainActivity.sFILERESPONSE01, with the file's
        /// file-scheme URI as its data, from the current activity.
        /// </summary>
        void registFile(Java.IO.File f)
        {
            Platform.CurrentActivity.SendBroadcast(new Intent(MainActivity.sFILERESPONSE01, Android.Net.Uri.FromFile(f)));
        }

        /// <summary>
        /// Copies from the current position of f to its end into path, replacing any file already
        /// there, and then announces the new file. A null source or any error leaves the method
        /// silently.
        /// </summary>
        void writeBytesToFile(FileStream f, string path)
        {
            try
            {
                if (f != null)
                {
                    using (System.IO.FileStream outStream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        f.CopyTo(outStream);
                        outStream.Close();

                        var gfile = new Java.IO.File(path);
                        registFile(gfile);
                        gfile.Dispose();
                    }
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Builds base/collectionName/fileType/filename and creates the folders if they are
        /// missing. The base is Pictures, Music or Movies for the media kinds, and the download
        /// cache directory for any other kind. For example, collection "trip", kind image and name
        /// "a.jpg" give Pictures/trip/image/a.jpg. Null means the path resolved outside the base,
        /// or that an error occurred.
        /// </summary>
        private string savePath(string collectionName, string filename, SyncFileType fileType)
        {
            collectionName = collectionName + "/" + fileType.ToString();

            try
            {
                File m_SDCardDir = null;
                File baseDir = global::Android.OS.Environment.DownloadCacheDirectory;

                switch (fileType)
                {
                    case SyncFileType.image:
                        baseDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures);
                        break;
                    case SyncFileType.audio:
                        baseDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMusic);
                        break;
                    case SyncFileType.video:
                        baseDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMovies);
                        break;
                }
                m_SDCardDir = new File(baseDir, collectionName);

                var fullPath = System.IO.Path.Combine(m_SDCardDir.Path, filename);
                // The path is checked against the base before any folder is made. For example, the
                // name "../../../x" resolves above Pictures and returns null without creating
                // anything.
                if (!isInsideDirectory(baseDir.Path, fullPath))
                {
                    return null;
                }

                if (m_SDCardDir != null)
                {
                    if (!m_SDCardDir.Exists())
                    {
                        m_SDCardDir.Mkdirs();
                    }
                }
                return fullPath;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the base is given exactly one trailing separator
        /// before an ordinal, case-sensitive prefix test. The separator keeps "/s/Pictures2/a" from
        /// passing for the base "/s/Pictures", because the prefix tested is "/s/Pictures/".
        /// </summary>
        private static bool isInsideDirectory(string baseDir, string path)
        {
            var root = System.IO.Path.GetFullPath(baseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
        private string getCacheFilePath()
        {
            return System.IO.Path.Combine(global::Android.OS.Environment.DownloadCacheDirectory.Path, MainActivity.sFILERESPONSE02);
        }

        /// <summary>
        /// Writes the whole byte array into the public media directory for fileType, under
        /// collectionName/fileType, and announces the file. It returns false for a kind other than
        /// image, audio or video, for a name that escapes the checks, or on any error.
        /// </summary>
        private bool writeBytesToFile(string collectionName, string filename, SyncFileType fileType, byte[] data)
        {
            var r = false;

            collectionName = collectionName + "/" + fileType.ToString();
            try
            {
                File m_SDCardDir = null;
                switch (fileType)
                {
                    case SyncFileType.image:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures), collectionName);
                        break;
                    case SyncFileType.audio:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMusic), collectionName);
                        break;
                    case SyncFileType.video:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMovies), collectionName);
                        break;
                }
                if (m_SDCardDir != null)
                {
                    var f = new File(m_SDCardDir, filename);
                    // Two bases are tested. The first is two levels above the target folder, and
                    // the second is that folder's path with the collection part cut off. With the
                    // Pictures directory "/s/Pictures" and the collection "trip/image", both give
                    // the Pictures directory, so the file has to resolve inside it.
                    if (!isInsideDirectory(m_SDCardDir.ParentFile.ParentFile.Path, f.Path) ||
                        !isInsideDirectory(new File(m_SDCardDir.Path).Path.Substring(0, m_SDCardDir.Path.Length - collectionName.Length), f.Path))
                    {
                        return r;
                    }

                    if (!m_SDCardDir.Exists())
                    {
                        m_SDCardDir.Mkdirs();
                    }
                    // WriteAllBytes replaces an existing file of the same name.
                    System.IO.File.WriteAllBytes(f.Path, data);

                    registFile(f);
                    r = true;
                }
            }
            catch (System.Exception)
            {}
            return r;
        }
        /// <summary>
        /// Reports whether the target file already exists in the folder layout that
        /// writeBytesToFile uses. r starts as true, so any exception reports the file as present.
        /// </summary>
        private bool checkFile(string collectionName, string filename, SyncFileType fileType)
        {
            var r = true;

            collectionName = collectionName + "/" + fileType.ToString();
            try
            {
                File m_SDCardDir = null;
                switch (fileType)
                {
                    case SyncFileType.image:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures), collectionName);
                        break;
                    case SyncFileType.audio:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMusic), collectionName);
                        break;
                    case SyncFileType.video:
                        m_SDCardDir = new File(global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryMovies), collectionName);
                        break;
                }
                var f = new File(m_SDCardDir, filename);
                r = f.Exists();

            }
            catch (System.Exception)
            {}
            return r;
        }

        /// <summary>
        /// Returns the whole file, or null when it is missing or cannot be read.
        /// </summary>
        private byte[] readToFile(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    return System.IO.File.ReadAllBytes(path);
                }
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// Returns the micro-size MediaStore thumbnail for the given image row id.
        /// </summary>
        Bitmap getThumbnailBitmap(long id)
        {
            var cr = global::Android.App.Application.Context.ContentResolver;
            var ops = new BitmapFactory.Options
            {
                OutWidth = 10,
                OutHeight = 10
            };

            return MediaStore.Images.Thumbnails.GetThumbnail(cr, id, ThumbnailKind.MicroKind, ops);
        }

        /// <summary>
        /// Walks every thumbnail row linked to the image id. A row is deleted only after its
        /// thumbnail file was deleted, so rows whose file could not be removed stay in the table.
        /// </summary>
        void removeThumbnail(long image_id)
        {
            var contentResolver = global::Android.App.Application.Context.ContentResolver;
            var thumbnailUri = MediaStore.Images.Thumbnails.ExternalContentUri;
            var column = MediaStore.Images.Thumbnails.InterfaceConsts.Id;
            var cursor = contentResolver.Query(thumbnailUri, null, MediaStore.Images.Thumbnails.ImageId + MainActivity.sFILERESPONSE03, new string[] { image_id.ToString() }, null);
            if (cursor == null)
            {
                return;
            }
            // Starting on the first row and stopping at IsAfterLast also handles an empty result,
            // because the loop body never runs.
            cursor.MoveToFirst();
            while (!cursor.IsAfterLast)
            {
                long thumbnail_Id = cursor.GetLong(cursor.GetColumnIndex(column));
                string thumbnail_path = cursor.GetString(cursor.GetColumnIndex(MainActivity.sFILESELECTED05));
                File f = new File(thumbnail_path);
                if (f.Delete())
                {
                    contentResolver.Delete(thumbnailUri, column + MainActivity.sFILERESPONSE03, new string[] { thumbnail_Id.ToString() });
                }
                cursor.MoveToNext();
            }
            cursor.Close();
        }


        /// <summary>
        /// Does the same work as removeThumbnail, but against the video thumbnail table and its
        /// video id column.
        /// </summary>
        void removeVideoThumbnail(long video_id)
        {
            var contentResolver = global::Android.App.Application.Context.ContentResolver;
            var thumbnailUri = MediaStore.Video.Thumbnails.ExternalContentUri;
            var column = MediaStore.Video.Thumbnails.InterfaceConsts.Id;
            var cursor = contentResolver.Query(thumbnailUri, null, MediaStore.Video.Thumbnails.VideoId + MainActivity.sFILERESPONSE03, new string[] { video_id.ToString() }, null);
            if (cursor == null)
            {
                return;
            }
            cursor.MoveToFirst();
            while (!cursor.IsAfterLast)
            {
                long thumbnail_Id = cursor.GetLong(cursor.GetColumnIndex(column));
                string thumbnail_path = cursor.GetString(cursor.GetColumnIndex(MainActivity.sFILESELECTED05));
                File f = new File(thumbnail_path);

                if (f.Delete())
                {
                    contentResolver.Delete(thumbnailUri, column + MainActivity.sFILERESPONSE03, new string[] { thumbnail_Id.ToString() });
                }
                cursor.MoveToNext();
            }
            cursor.Close();
        }

        /// <summary>
        /// Finds the external image row that matches the path and returns the table URI with its id
        /// appended. For example, id 42 gives the external images URI followed by "/42". If no row
        /// matches, a new row holding only the path is inserted, and that URI is returned. An empty
        /// path gives null.
        /// </summary>
        Android.Net.Uri getImageUri(string path)
        {
            var cr = Platform.AppContext.ContentResolver;
            var cursor = cr.Query(MediaStore.Images.Media.ExternalContentUri,
                new string[] { MainActivity.sFILESELECTED02 },
                MainActivity.sFILESELECTED12,
                new string[] { path }, null);
            if (cursor != null && cursor.MoveToFirst())
            {
                //Android.Net.Uri.WithAppendedPath を用いて、Uriを作成する
                int id = cursor.GetInt(cursor.GetColumnIndex(MainActivity.sFILESELECTED02));
                cursor.Close();
                return Android.Net.Uri.WithAppendedPath(
                    MediaStore.Images.Media.ExternalContentUri,
                    id.ToString());
            }
            // The cursor is also closed when it holds no row, before the insert is tried.
            cursor?.Close();
            if (!string.IsNullOrEmpty(path))
            {
                var values = new ContentValues();

                values.Put(MainActivity.sFILESELECTED05, path);
                return cr.Insert(MediaStore.Images.Media.ExternalContentUri, values);
            }
            return null;
        }

        int getVideoIDFromPath(string path)
        {
            int videoId = -1;

            var cr = Platform.AppContext.ContentResolver;
            // Returns -1 when nothing in the video table matches.
            var cursor = cr.Query(MediaStore.Video.Media.ExternalContentUri,
                new string[] { MainActivity.sFILESELECTED02 },
                MainActivity.sFILESELECTED12,
                new string[] { path }, null);

            if (cursor != null && cursor.MoveToFirst())
            {
                videoId = cursor.GetInt(cursor.GetColumnIndex(MainActivity.sFILESELECTED02));
            }
            cursor?.Close();
            return videoId;
        }

        /// <summary>
        /// Each picked image is re-encoded by getImgData and saved as a new JPEG under
        /// Pictures/garally, and the saved paths are returned in pick order. A resolved item always
        /// has a FullName, because getFile returns nothing without one.
        /// </summary>
        List<string> getFilePathsFromIntent(Intent data)
        {
            var path = new List<string>();
            if (data != null)
            {
                var clipData = data.ClipData;
                if (clipData != null)
                {
                    for (int i = 0; i < clipData.ItemCount; i++)
                    {
                        var uri = clipData.GetItemAt(i).Uri;
                        var item = getFile(uri);
                        if (item != null && item.FullName != null)
                        {
                            //원래 파일 시스템이나 pc로 채취한 파일만 올바름.
                            var sdata = getImgData(item.FullName);
                            // The name is the current time down to milliseconds plus ".jpg", and
                            // it is written through the directory, data and name overload.
                            var spath = writeBytesToFile("garally", sdata, DateTime.Now.ToString("yyyyMMddHHmmssfff'.jpg'"));
                            path.Add(spath);
                        }
                    }
                }
                else
                {
                    var uri = data.Data;
                    var item = getFile(uri);
                    if (item != null)
                    {
                        //원래 파일 시스템이나 pc로 채취한 파일만 올바름.
                        var sdata = getImgData(item.FullName);
                        var spath = writeBytesToFile("garally", sdata, DateTime.Now.ToString("yyyyMMddHHmmssfff'.jpg'"));
                        path.Add(spath);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Creates the folder under the public Pictures directory if needed, replaces any file of
        /// the same name, and returns the full path that was written.
        /// </summary>
        string writeBytesToFile(string dirname, byte[] data, string filename)
        {
            var extDir = global::Android.OS.Environment.GetExternalStoragePublicDirectory(global::Android.OS.Environment.DirectoryPictures);
            var dir = new File(extDir, dirname);

            if (!dir.Exists())
            {
                dir.Mkdirs();
            }
            var f = new File(dir, filename);
            System.IO.File.WriteAllBytes(f.Path, data);
            return f.Path;
        }

        /// <summary>
        /// Maps the EXIF orientation tag to clockwise degrees. Only the three plain rotations give
        /// a non-zero value. A missing tag reads as Normal, and mirrored values also give 0.
        /// </summary>
        int getImageOrientation(string path)
        {
            using (var ei = new ExifInterface(path))
            {
                var orientation = (Orientation)ei.GetAttributeInt(ExifInterface.TagOrientation, (int)Orientation.Normal);

                switch (orientation)
                {
                    case Orientation.Rotate90:
                        return 90;
                    case Orientation.Rotate180:
                        return 180;
                    case Orientation.Rotate270:
                        return 270;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Decodes the image, shrinks it to a quarter of each side, turns it upright from its EXIF
        /// orientation, and returns it as JPEG bytes at quality 90. For example, a 4000×3000 photo
        /// tagged Rotate90 becomes 1000×750, then 750×1000 after the turn.
        /// </summary>
        byte[] getImgData(string path)
        {
            byte[] tmp2;

            //Decode
            var tmp = BitmapFactory.DecodeFile(path);
            //Get Orientation
            int orientation = getImageOrientation(path);
            // The cast truncates, so a width of 1001 gives 250.25, which becomes 250.
            double dtmpw = (double)tmp.Width * 0.25;
            double dtmph = (double)tmp.Height * 0.25;
            var tmp1 = Bitmap.CreateScaledBitmap(tmp, (int)dtmpw, (int)dtmph, true);
            // With no rotation, tmp0 is the scaled bitmap itself, so recycling tmp0 below also
            // frees that bitmap.
            Bitmap tmp0 = tmp1;
            if (orientation != 0)
            {
                //Use to create a matrix object
                //(for geometric transformations used to manipulation a bitmap)
                Matrix matrix = new Matrix();

                //Set the rotation
                //(remember, the camera orientation is sometimes different to the orientation of the image)
                matrix.PostRotate(orientation);

                //Rotate the image
                tmp0 = Bitmap.CreateBitmap(tmp1, 0, 0,
                        tmp1.Width, tmp1.Height, matrix, true);

                //Recycle the old bitmap
                tmp1.Recycle();
                // The unrotated copy is freed at once, since only the rotated bitmap is encoded.
                tmp1.Dispose();
            }

            using (var stream = new MemoryStream())
            {
                // The JPEG encoding drops the EXIF data, which is why the rotation is applied to
                // the pixels beforehand.
                tmp0.Compress(Bitmap.CompressFormat.Jpeg, 90, stream);
                tmp2 = stream.ToArray();
            }
            tmp.Recycle();
            tmp0.Recycle();
            tmp.Dispose();
            tmp0.Dispose();
            // The bitmaps are recycled and a collection is forced to release native bitmap memory
            // before the next image is decoded.
            System.GC.Collect();
            return tmp2;
        }

        bool isDocumentUri(Android.Content.Context context, Android.Net.Uri uri)
        {
            // Null for either argument gives false before the platform is asked.
            return context != null && uri != null && DocumentsContract.IsDocumentUri(context, uri);
        }

        bool isContentUri(Android.Net.Uri uri)
        {
            // The scheme test ignores case, while the authority tests below use exact string
            // equality.
            return uri != null && MainActivity.sFILESELECTED13.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase);
        }

        bool isFileUri(Android.Net.Uri uri)
        {
            return uri != null && MainActivity.sFILERESPONSE04.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase);
        }

        bool isLocalStorageDocument(string authority)
        {
            return MainActivity.sFILERESPONSE05.Equals(authority);
        }

        bool isExternalStorageDocument(string authority)
        {
            return MainActivity.sFILESELECTED08.Equals(authority);
        }

        bool isDownloadsDocument(string authority)
        {
            return MainActivity.sFILESELECTED04.Equals(authority);
        }

        bool isMediaDocument(string authority)
        {
            return MainActivity.sFILRESPONSE06.Equals(authority);
        }
        #endregion methods for other app
    }
}
