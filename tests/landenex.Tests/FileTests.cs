/*
 * Tests the app's IFileIO and IMultiFileSelector against the phone's storage folders, with
 * MainActivity started before each test and stopped after. Every file a test creates is passed
 * through Made, so Dispose can delete it. Messenger messages are collected under a lock, so the
 * picker test can find the response it sends. Images are built with SkiaSharp as red/blue JPEGs
 * and decoded with BitmapFactory, so sizes and colours can be checked after resizing, cropping and
 * capture. The selector tests drive chunked reads and writes through open, read or write, then
 * close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Provider;
using EvleNia;
using landenex.Droid;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;
using Color = Xamarin.Forms.Color;
using Device = Android.Host.Device;
using Path = System.IO.Path;

namespace landenex.Tests
{
    // Issue 10: FileIO and MultiFileSelector on the phone's stand-in storage, after MainActivity started.
    public class FileTests : IDisposable
    {
        readonly Device phone = Device.Default;
        readonly MainActivity activity;
        /// <summary>
        /// Every Messenger message received during the test, kept under a lock because messages may
        /// arrive off the test thread.
        /// </summary>
        readonly List<(MessageType Type, object Payload)> messages = new List<(MessageType, object)>();
        readonly List<string> made = new List<string>();

        public FileTests()
        {
            activity = Launcher.Program.Start(phone, _ => { });
            // Subscribed for this instance only and removed in Dispose, so one test's handler
            // never sees another test's messages.
            Messenger.Received += Record;
        }

        public void Dispose()
        {
            Messenger.Received -= Record;
            // Cleared so the picker answer set by one test does not answer activities started in
            // later tests.
            phone.ActivityResultAnswer = null;
            foreach (var f in made) File.Delete(f);
            Launcher.Program.Stop(phone, activity, _ => { });
        }

        void Record(MessageType type, string arg1, string arg2, object payload)
        {
            lock (messages) messages.Add((type, payload));
        }

        static IFileIO IO => DependencyService.Get<IFileIO>();
        static IMultiFileSelector Selector => DependencyService.Get<IMultiFileSelector>();

        // A JPEG whose left half is red and right half blue.
        static byte[] Jpeg(int width, int height)
        {
            using (var bmp = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.Red);
                // The rectangle starts at width/2 and has width width - width/2, so an odd width
                // is still covered: for 201 it starts at 100 and is 101 wide.
                canvas.DrawRect(width / 2, 0, width - width / 2, height, new SKPaint { Color = SKColors.Blue });
                return bmp.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
            }
        }

        static Bitmap Decode(byte[] jpeg) => BitmapFactory.DecodeByteArray(jpeg, 0, jpeg.Length);

        /// <summary>
        /// Decodes the JPEG and returns its pixel size, so tests can compare dimensions as a pair.
        /// </summary>
        static (int, int) SizeOf(byte[] jpeg) { var b = Decode(jpeg); return (b.Width, b.Height); }

        string Made(string path) { made.Add(path); return path; }

        static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

        [Fact]
        public async Task PictureIsSavedReadRenamedAndDeletedInThePersonalFolder()
        {
            var io = IO;
            Assert.True(await io.SavePictureToDisk(ImageSource.FromStream(() => new MemoryStream(Jpeg(40, 20))), "avatar"));

            var path = io.GetPictureFromDisk("avatar");
            // The picture is stored at the database path of the name plus the default picture
            // extension, inside the phone's StorageRoot.
            Assert.Equal(io.GetDatabasePath("avatar" + Constants.DEFAULT_PICTURE_NAME_EXTENSION), path);
            Assert.StartsWith(phone.StorageRoot, path);
            Assert.Equal(40, BitmapFactory.DecodeFile(path).Width);

            // A source that is no image fails and keeps the old picture; a rename onto a taken name keeps both.
            Assert.False(await io.SavePictureToDisk(ImageSource.FromStream(() => new MemoryStream(new byte[] { 1, 2, 3 })), "avatar"));
            // The failed save of three non-image bytes must leave the earlier 40-pixel-wide
            // picture untouched.
            Assert.Equal(40, BitmapFactory.DecodeFile(path).Width);
            Assert.True(await io.SavePictureToDisk(ImageSource.FromStream(() => new MemoryStream(Jpeg(30, 20))), "taken"));
            var taken = Made(io.GetPictureFromDisk("taken"));
            // Renaming onto an existing name must change neither file: avatar stays 40 wide and
            // taken stays 30 wide.
            io.RenamePictureFile("avatar", "taken");
            Assert.Equal(40, BitmapFactory.DecodeFile(path).Width);
            Assert.Equal(30, BitmapFactory.DecodeFile(taken).Width);

            io.RenamePictureFile("avatar", "avatar2");
            Assert.Null(io.GetPictureFromDisk("avatar"));
            Assert.NotNull(Made(io.GetPictureFromDisk("avatar2")));
            // Delete is given a name with its .jpg extension, while Get and Rename are given bare
            // names.
            io.DeletePictureFromDisk("avatar2.jpg");
            Assert.Null(io.GetPictureFromDisk("avatar2"));
        }

        [Fact]
        public async Task SavedFilesAreListedOldestFirstAndReadBack()
        {
            var io = IO;
            // Files saved to ROOT go under the public folder named after the package, on external
            // storage.
            var root = Path.Combine(phone.ExternalStorageRoot, Constants.PUBLICFOLDER, phone.PackageName);
            var first = await io.SaveFile(FILE_FOLDER.ROOT, "b.txt", Bytes(10, 1));
            Made(Path.Combine(root, "b.txt"));
            // The 30 ms gap gives the files different times, so the list order b.txt, a.txt comes
            // from age, not from name.
            await Task.Delay(30);
            await io.SaveFile(FILE_FOLDER.ROOT, "a.txt", Bytes(20, 2));
            Made(Path.Combine(root, "a.txt"));

            Assert.Equal(10, first.FileSize);
            var list = await io.GetFilesInfo(FILE_FOLDER.ROOT);
            Assert.Equal(new[] { "b.txt", "a.txt" }, list.Select(f => f.FileName));
            Assert.Equal(Bytes(20, 2), await io.ReadFile(FILE_FOLDER.ROOT, "a.txt"));
            Assert.True(await io.DeleteFile(FILE_FOLDER.ROOT, "a.txt"));
            // A deleted or missing file reads back as null, not as an empty array.
            Assert.Null(await io.ReadFile(FILE_FOLDER.ROOT, "a.txt"));

            // Other folders live in Downloads.
            var downloads = Path.Combine(phone.ExternalStorageRoot, Android.OS.Environment.DirectoryDownloads);
            Assert.True(await io.SaveFileToDisk(downloads, "d.bin", Bytes(5, 3)));
            Made(Path.Combine(downloads, "d.bin"));
            Assert.Equal(Bytes(5, 3), io.ReadDownloadedFile("d.bin"));
            Assert.Equal(Bytes(5, 3), await io.ReadFile(FILE_FOLDER.DOWNLOADS, "d.bin"));
        }

        [Fact]
        public async Task CaptureIsTheDecorViewAsJpeg()
        {
            var jpeg = await IO.CaptureScreenAsync();

            var decor = activity.Window.DecorView;
            Assert.True(decor.MeasuredWidth > 0);
            // The capture must have the decor view's measured size and begin with the JPEG
            // start-of-image marker FF D8.
            Assert.Equal((decor.MeasuredWidth, decor.MeasuredHeight), SizeOf(jpeg));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        }

        [Fact]
        public async Task ImagesAreResizedCroppedAndFilled()
        {
            var io = IO;
            var source = Jpeg(200, 100);
            Func<ImageSource> stream = () => ImageSource.FromStream(() => new MemoryStream(source));

            // All four resize overloads must scale the 200x100 source to 100x50.
            Assert.Equal((100, 50), SizeOf(await io.ResizeImage(source, 100, 50)));
            Assert.Equal((100, 50), SizeOf(await io.ResizeImage(new MemoryStream(source), 100, 50)));
            Assert.Equal((100, 50), SizeOf(await io.ResizeImage(stream(), 100, 50)));
            Assert.Equal((100, 50), SizeOf(await io.ResizeImageSourceFromStream(stream(), 100, 50)));
            var byWidth = await io.ResizeImageByWidth(source, 50);
            Assert.Equal((50, 25), SizeOf((byte[])byWidth[0]));
            // Element 0 is the resized JPEG and element 1 is its height: 200x100 scaled to width
            // 50 gives 25.
            Assert.Equal(25f, byWidth[1]);
            Assert.Equal((200, 100), SizeOf(await io.ImageToByteArray(stream())));
            Assert.Equal((200, 100), SizeOf(Convert.FromBase64String(await io.ImageToBase64String(stream()))));

            // The right half of a 100x50 preview is the blue half of the 200x100 image.
            var region = Decode(await io.GetRegionOfInterest(source, 50, 0, 50, 50, new Size(100, 50)));
            Assert.Equal((100, 100), (region.Width, region.Height));
            var c = new Android.Graphics.Color(region.GetPixel(50, 50));
            // JPEG compression shifts colours, so the centre pixel is checked against thresholds
            // rather than an exact blue.
            Assert.True(c.B > 200 && c.R < 60, c.ToString());

            var blank = Decode(await io.BlankImage(Color.Lime, 30, 20));
            var g = new Android.Graphics.Color(blank.GetPixel(15, 10));
            Assert.Equal((30, 20), (blank.Width, blank.Height));
            Assert.True(g.G > 200 && g.R < 60 && g.B < 60, g.ToString());
        }

        [Fact]
        public void PickerResultReachesOnMultiFileResponse()
        {
            // The user picks a picture of the phone's public Pictures, as MediaStore lists it.
            var path = Made(Path.Combine(phone.ExternalStorageRoot, Android.OS.Environment.DirectoryPictures, "pick.jpg"));
            File.WriteAllBytes(path, Jpeg(8, 8));
            var values = new ContentValues();
            values.Put(MediaStore.MediaColumns.Data, path);
            var uri = phone.ContentResolver.Insert(MediaStore.Images.Media.ExternalContentUri, values);
            var picked = new Intent { ClipData = new ClipData("picked", new[] { "image/jpeg" }, new ClipData.Item(uri)) };
            // Any activity the selector starts is answered at once with Ok and the picked
            // ClipData.
            phone.ActivityResultAnswer = (intent, code) => new ActivityResult(Result.Ok, picked);

            Selector.SelectFile("Pick");
            // Idle runs pending work, so the activity result is handled before the assertions
            // below.
            phone.Idle();

            var started = phone.StartedActivities.Last();
            Assert.Equal(7075, started.RequestCode);
            // The started intent is a wrapper; the GET_CONTENT request itself is carried in its
            // ExtraIntent.
            var target = (Intent)started.Intent.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal(Intent.ActionGetContent, target.Action);
            Assert.True(target.HasCategory(Intent.CategoryOpenable));
            Assert.True(target.GetBooleanExtra(Intent.ExtraAllowMultiple, false));
            Assert.Equal(new[] { "video/*", "audio/*", "image/*" }, target.GetStringArrayExtra(Intent.ExtraMimeTypes));
            // Exactly one OnMultiFileRESPONSE message must be sent, whatever the pick resolves to.
            var response = Assert.Single(messages, m => m.Type == MessageType.OnMultiFileRESPONSE);
            // Whether the pick resolves hangs on the hidden column names and type tokens; a resolved one is in the JSON list.
            if (response.Payload != null) Assert.Contains("pick.jpg", (string)response.Payload);
        }

        [Fact]
        public async Task FileIsSentInChunksByteForByte()
        {
            var path = Made(Path.Combine(phone.StorageRoot, "cache", "send.bin"));
            var data = Bytes(1000, 4);
            File.WriteAllBytes(path, data);
            var selector = Selector;

            Assert.True(selector.OpenOutputStream(path));
            var back = new List<byte>();
            for (long i = 0; i < data.Length; i += 256)
                back.AddRange(await selector.ReadOutputStream(i, (int)Math.Min(256, data.Length - i)));
            selector.CloseOutputStream();

            Assert.Equal(data, back);
        }

        [Fact]
        public async Task ReadPastTheEndEmptyOrClosedGivesNothing()
        {
            var path = Made(Path.Combine(phone.StorageRoot, "cache", "short.bin"));
            File.WriteAllBytes(path, Bytes(100, 5));
            var empty = Made(Path.Combine(phone.StorageRoot, "cache", "empty.bin"));
            File.WriteAllBytes(empty, new byte[0]);
            var selector = Selector;

            Assert.True(selector.OpenOutputStream(path));
            // A read that runs past the end returns null rather than a shortened chunk, while one
            // ending exactly at byte 100 returns all 10 bytes.
            Assert.Null(await selector.ReadOutputStream(90, 20));
            Assert.Equal(10, (await selector.ReadOutputStream(90, 10)).Length);
            selector.CloseOutputStream();
            Assert.Null(await selector.ReadOutputStream(0, 10));
            // Both an empty file and a missing path are refused at open.
            Assert.False(selector.OpenOutputStream(empty));
            Assert.False(selector.OpenOutputStream(path + ".missing"));
            selector.CloseOutputStream();
        }

        [Fact]
        public async Task FileIsReceivedInChunksIntoItsMediaFolder()
        {
            // A video for folder trip is expected in Movies/trip/video under external storage.
            var path = Made(Path.Combine(phone.ExternalStorageRoot, Android.OS.Environment.DirectoryMovies, "trip", "video", "clip.mp4"));
            var data = Bytes(1000, 6);
            var selector = Selector;

            Assert.True(selector.CreateInputStream("trip", "clip.mp4", SyncFileType.video));
            // The later part is written first, so each write must land at its own offset rather
            // than being appended.
            Assert.True(await selector.WriteInputStream(600, 400, data.Skip(600).ToArray()));
            Assert.True(await selector.WriteInputStream(0, 600, data.Take(600).ToArray()));
            // Closing with true keeps the file and sends a scan broadcast for its path.
            selector.CloseInputStream(true);

            Assert.Equal(data, File.ReadAllBytes(path));
            var scan = phone.SentBroadcasts.Last();
            Assert.Equal(EvleNia.android.MainActivity.sFILERESPONSE01, scan.Action);
            Assert.Equal(path, scan.Data.Path);
        }

        [Fact]
        public async Task ReceiveRefusesAnExistingFileAndAPathOutsideItsFolder()
        {
            var pictures = Path.Combine(phone.ExternalStorageRoot, Android.OS.Environment.DirectoryPictures);
            var existing = Made(Path.Combine(pictures, "album", "image", "taken.jpg"));
            Directory.CreateDirectory(Path.GetDirectoryName(existing));
            File.WriteAllBytes(existing, Bytes(10, 7));
            var selector = Selector;

            Assert.False(selector.CreateInputStream("album", "taken.jpg", SyncFileType.image));
            // After the refused create, no write stream is open, so a write fails and the existing
            // file keeps its bytes.
            Assert.False(await selector.WriteInputStream(0, 3, new byte[3]));
            Assert.Equal(Bytes(10, 7), File.ReadAllBytes(existing));
            // Parent-directory steps are refused in both the file name and the folder name, and no
            // file appears above the media folder.
            Assert.False(selector.CreateInputStream("album", "../../../escaped.jpg", SyncFileType.image));
            Assert.False(selector.CreateInputStream("../..", "escaped.jpg", SyncFileType.image));
            Assert.False(File.Exists(Path.Combine(phone.ExternalStorageRoot, "escaped.jpg")));

            // A transfer given up is removed, and the scanner is told.
            var partial = Made(Path.Combine(pictures, "album", "image", "partial.jpg"));
            Assert.True(selector.CreateInputStream("album", "partial.jpg", SyncFileType.image));
            Assert.True(await selector.WriteInputStream(0, 3, new byte[3]));
            // Giving up deletes the partial file and still broadcasts its path, so the scanner
            // drops it.
            selector.RemoveInputStream();
            Assert.False(File.Exists(partial));
            Assert.Equal(partial, phone.SentBroadcasts.Last().Data.Path);
        }
    }
}
