/*
 * These tests fetch IMediaPlayers and IKeypadSound as new instances through DependencyService and
 * pair each with the SoundPool it created on the phone's Speaker. The pool records loaded samples,
 * plays with their volumes and loop counts, stops and volume changes, and the tests assert on
 * those records. xUnit builds a new class instance for each test, so each test launches the app in
 * the constructor and stops it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Android.Media;
using Android.OS;
using EvleNia;
using landenex.Droid;
using Xamarin.Forms;
using Xunit;
using Device = Android.Host.Device;
using Raw = EvleNia.Droid.Resource.Raw;

namespace landenex.Tests
{
    // Issue 9: sound effects (IMediaPlayers) and keypad sounds (IKeypadSound) on the phone's SoundPool.
    public class SoundTests : IDisposable
    {
        readonly Device phone = Device.Default;
        readonly MainActivity activity;

        public SoundTests()
        {
            activity = Launcher.Program.Start(phone, _ => { });
        }

        public void Dispose()
        {
            // Released first, so a test that failed while holding loads cannot leave the next test
            // waiting on loads that never finish.
            phone.Speaker.HoldSoundLoads = false;
            Launcher.Program.Stop(phone, activity, _ => { });
        }

        // A new instance through DependencyService, with the SoundPool it made.
        (T Player, SoundPool Pool) Fresh<T>() where T : class
        {
            // The new instance's pool is the first one added after the count taken here. For
            // example, with 2 pools before the call, it is SoundPools[2].
            var before = phone.Speaker.SoundPools.Count;
            var player = DependencyService.Get<T>(DependencyFetchTarget.NewInstance);
            return (player, phone.Speaker.SoundPools[before]);
        }

        (IMediaPlayers Player, SoundPool Pool) LoadedEffects()
        {
            var fx = Fresh<IMediaPlayers>();
            // Playback before the loads finish is not reliable, so callers start with every sample
            // loaded.
            Assert.True(fx.Pool.WaitForLoads(5000));
            return fx;
        }

        [Fact]
        public void TwoTypesPlayTheirOwnSamples()
        {
            // Assets that tell apart: each file holds its type's name.
            var root = phone.AssetsRoot;
            var dir = Path.Combine(Path.GetTempPath(), "sounds-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Sounds"));
            // Each file holds its type's name, so decoding a played sample's bytes as ASCII shows
            // which file was played.
            foreach (var type in new[] { Media.SoundType.alarm, Media.SoundType.ring, Media.SoundType.message })
                File.WriteAllText(Path.Combine(dir, Media.GetSoundFile(type)), type.ToString());
            phone.AssetsRoot = dir;
            try
            {
                var (fx, pool) = LoadedEffects();
                fx.PlaySound(Media.SoundType.alarm, 0.5f);
                fx.PlaySound("ring");
                // An unknown name adds no play, as the next assertion counts only two.
                fx.PlaySound("unknown");
                string Played(SoundPool.StreamPlay p) => System.Text.Encoding.ASCII.GetString(pool.Samples.Single(s => s.Id == p.SampleId).Data);
                Assert.Equal(new[] { "alarm", "ring" }, pool.Plays.Select(Played));
                // PlaySound without a volume plays at 1f.
                Assert.Equal(new[] { 0.5f, 1f }, pool.Plays.Select(p => p.LeftVolume));
                // A named sound's Uri is its asset in the app.
                var uri = ((EvleNia.android.SoundEffect)fx).Uri("ring");
                // The Uri is a file Uri under /android_asset/ with the same relative file name
                // used for the asset.
                Assert.Equal(("file", "/android_asset/" + Media.GetSoundFile(Media.SoundType.ring)), (uri.Scheme, uri.Path));
                ((IDisposable)fx).Dispose();
            }
            finally
            {
                // Restores the assets root and removes the temporary folder even when an assertion
                // fails.
                phone.AssetsRoot = root;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LoopIsStopped()
        {
            var (fx, pool) = LoadedEffects();
            fx.PlayUntilStop(Media.SoundType.alarm, 1f);
            var loop = pool.Plays.Single();
            // A Loop of -1 makes SoundPool repeat the sample until it is stopped.
            Assert.Equal((-1, false), (loop.Loop, loop.Stopped));
            fx.StopAlarm();
            Assert.True(loop.Stopped);
            // StopAlarm stops exactly the loop's stream, with no extra stops recorded.
            Assert.Equal(new[] { loop.StreamId }, pool.Stops);
            ((IDisposable)fx).Dispose();

            // Before Lollipop the pool has three streams: a second loop still leaves none playing after StopAlarm.
            var sdk = phone.SdkInt;
            phone.SdkInt = BuildVersionCodes.Kitkat;
            // The SDK level is lowered only while the instance is built and is restored at once,
            // so the pool's settings are fixed at construction.
            try { (fx, pool) = LoadedEffects(); } finally { phone.SdkInt = sdk; }
            fx.PlayUntilStop(Media.SoundType.alarm, 1f);
            fx.PlayUntilStop("ring", 1f);
            fx.StopAlarm();
            // Before Lollipop the pool allows three streams, and both loops were played.
            Assert.Equal((3, 2), (pool.MaxStreams, pool.Plays.Count));
            Assert.All(pool.Plays, p => Assert.True(p.Stopped));
            ((IDisposable)fx).Dispose();
        }

        [Fact]
        public void VolumeChangeReachesThePlayingStream()
        {
            var (fx, pool) = LoadedEffects();
            // After a few sounds the loop's stream id runs past the number of sound types.
            foreach (var type in new[] { Media.SoundType.alarm, Media.SoundType.ring, Media.SoundType.message })
                fx.PlaySound(type);
            fx.PlayUntilStop("alarm", 1f);
            // The alarm loop is the last play, after the three one-shot sounds.
            var loop = pool.Plays.Last();
            fx.SetVolume(0.25f);
            // SetVolume sets both channels of the playing loop and records a change for its stream
            // id.
            Assert.Equal((0.25f, 0.25f), (loop.LeftVolume, loop.RightVolume));
            Assert.Contains(pool.VolumeChanges, c => c.StreamId == loop.StreamId);
            ((IDisposable)fx).Dispose();
        }

        [Fact]
        public void KeypadKeyPlaysItsClick()
        {
            var (keypad, pool) = Fresh<IKeypadSound>();
            Assert.True(pool.WaitForLoads(5000));
            keypad.PlaySound(KeypadSound.Enter);
            keypad.PlaySound(KeypadSound.Zero);
            // Each key plays its own raw resource, in call order.
            Assert.Equal(new object[] { Raw.Enter, Raw.Zero }, pool.Plays.Select(p => pool.Samples.Single(s => s.Id == p.SampleId).Source));
            ((IDisposable)keypad).Dispose();
        }

        [Fact]
        public void PlaySoundByIdPlaysOnlyAfterLoadingCompletes()
        {
            phone.Speaker.HoldSoundLoads = true;
            var (keypad, pool) = Fresh<IKeypadSound>();
            // While loads are held, a play request is dropped, not queued.
            keypad.PlaySound(1);
            Assert.Empty(pool.Plays);

            phone.Speaker.HoldSoundLoads = false;
            Assert.True(pool.WaitForLoads(5000));
            keypad.PlaySound(1);
            // After loading, only the second request plays, and id 1 plays Raw.Back.
            Assert.Equal(Raw.Back, pool.Samples.Single(s => s.Id == pool.Plays.Single().SampleId).Source);
            ((IDisposable)keypad).Dispose();
        }
    }
}
