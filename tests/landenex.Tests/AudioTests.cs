/*
 * Checks the app's audio services on the launched phone. Capture goes through IAudioRecorder: its
 * OnBroadcast buffers are collected into a locked list and searched for the bytes fed to the
 * phone's microphone. Playback and tones go through IAudioStream and are checked against the
 * tracks the phone's speaker keeps. xUnit runs the constructor and Dispose around each test, so
 * MainActivity is started fresh every time. Tests that change SdkInt or the microphone's Dead flag
 * put them back in finally blocks, because the Device.Default object is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Media;
using Android.OS;
using EvleNia;
using landenex.Droid;
using Xamarin.Forms;
using Xunit;
using Device = Android.Host.Device;

namespace landenex.Tests
{
    // Issue 8: voice capture (IAudioRecorder), playback and tone (IAudioStream), after MainActivity started on the phone.
    public class AudioTests : IDisposable
    {
        readonly Device phone = Device.Default;
        readonly MainActivity activity;

        public AudioTests()
        {
            // The launched activity is what makes DependencyService able to hand out the
            // IAudioRecorder and IAudioStream used below.
            activity = Launcher.Program.Start(phone, _ => { });
        }

        public void Dispose()
        {
            Launcher.Program.Stop(phone, activity, _ => { });
        }

        /// <summary>
        /// NewInstance gives each test its own recorder or stream, so handlers subscribed and
        /// tracks opened in one test are not seen by the next.
        /// </summary>
        static T Fresh<T>() where T : class => DependencyService.Get<T>(DependencyFetchTarget.NewInstance);

        static bool Holds(List<byte> got, byte[] part)
        {
            // The snapshot is taken under the same lock the OnBroadcast handlers use, because
            // buffers arrive on another thread. The search is for the whole fed block as one
            // contiguous run, so it must arrive in order, even if it is split across several
            // buffers.
            lock (got) return got.ToArray().AsSpan().IndexOf(part) >= 0;
        }

        [Fact]
        public void CaptureBroadcastsFedSamplesUnlessMutedUntilStopped()
        {
            var recorder = Fresh<IAudioRecorder>();
            var got = new List<byte>();
            recorder.OnBroadcast += (s, buffer) => { lock (got) got.AddRange(buffer); };
            // Values run 1 to 250 and never 0, so silence or a zeroed buffer cannot match by
            // accident: i=0 gives 1, i=249 gives 250, i=250 gives 1 again.
            var fed = Enumerable.Range(0, 2 * Xing.AudioStreamSampleSize).Select(i => (byte)(i % 250 + 1)).ToArray();
            Assert.True(recorder.Start());
            try
            {
                phone.Microphone.Feed(fed);
                Assert.True(SpinWait.SpinUntil(() => Holds(got, fed), 3000));

                recorder.Mute();
                // Waiting after Mute lets any buffer already in flight land before the list is
                // cleared.
                Thread.Sleep(100);
                lock (got) got.Clear();
                phone.Microphone.Feed(fed);
                // Pending reaching 0 shows the fed bytes were consumed while muted, so an empty
                // list afterwards means muting stops the broadcast, not the reading.
                Assert.True(SpinWait.SpinUntil(() => phone.Microphone.Pending == 0, 3000));
                Thread.Sleep(100);
                lock (got) Assert.Empty(got);

                recorder.UnMute();
                phone.Microphone.Feed(fed);
                Assert.True(SpinWait.SpinUntil(() => Holds(got, fed), 3000));
            }
            finally
            {
                recorder.Stop();
            }
            // Stopped and released: the reads end, so nothing more is broadcast.
            Thread.Sleep(100);
            // The count is taken after the stop has settled and compared 200 ms later; any growth
            // would mean reads went on after Stop.
            int count;
            lock (got) count = got.Count;
            Thread.Sleep(200);
            lock (got) Assert.Equal(count, got.Count);
        }

        [Fact]
        public void CaptureWorksOnApi22AndADeadRecordStopsTheReads()
        {
            // Saved so the finally block can put the phone's API level back for later tests.
            var sdk = phone.SdkInt;
            var recorder = Fresh<IAudioRecorder>();
            var got = new List<byte>();
            recorder.OnBroadcast += (s, buffer) => { lock (got) got.AddRange(buffer); };
            var fed = Enumerable.Range(0, Xing.AudioStreamSampleSize).Select(i => (byte)(i % 250 + 1)).ToArray();
            try
            {
                // LollipopMr1 is API 22, the level the test name refers to.
                phone.SdkInt = BuildVersionCodes.LollipopMr1;
                Assert.True(recorder.Start());
                phone.Microphone.Feed(fed);
                Assert.True(SpinWait.SpinUntil(() => Holds(got, fed), 3000));

                // The audio server dies while the record still says it records: the reads stop.
                phone.Microphone.Dead = true;
                // DeadReads counts reads made while the microphone is dead. It must stop growing,
                // so the capture loop has to quit rather than keep reading a record that still
                // claims to be recording.
                Assert.True(SpinWait.SpinUntil(() => phone.Microphone.DeadReads > 0, 3000));
                Thread.Sleep(100);
                int reads = phone.Microphone.DeadReads;
                Thread.Sleep(200);
                Assert.Equal(reads, phone.Microphone.DeadReads);
            }
            finally
            {
                phone.Microphone.Dead = false;
                phone.SdkInt = sdk;
                recorder.Stop();
            }
        }

        [Fact]
        public void UnsupportedFormatIsRefusedAndTheRecorderStillStarts()
        {
            var recorder = Fresh<IAudioRecorder>();
            // A refused format must report a buffer size that is not positive, and must not leave
            // the recorder unable to start afterwards.
            Assert.False(recorder.IsVoipSupported(1, 1000, out var bufferSize));
            Assert.True(bufferSize <= 0);
            Assert.True(recorder.Start());
            recorder.Stop();
        }

        [Fact]
        public void CalculateLevelGivesThePeakOf16And8BitBuffers()
        {
            var recorder = Fresh<IAudioRecorder>();
            // 16-bit samples 1000, -30000, 16384: only the positive peak counts.
            var little = new byte[] { 0xE8, 0x03, 0xD0, 0x8A, 0x00, 0x40 };
            var big = new byte[] { 0x03, 0xE8, 0x8A, 0xD0, 0x40, 0x00 };
            // Precision 4 compares to four decimals: 16384/32767 is about 0.50002, so the
            // larger-magnitude -30000 is not the result, in either byte order.
            Assert.Equal(16384 / 32767f, recorder.CalculateLevel(little), 4);
            Assert.Equal(16384 / 32767f, recorder.CalculateLevel(big, bigEndian: true), 4);
            // 8-bit unsigned samples, and a readPoint/leftOver that leave the 0xF0 peaks out.
            var eight = new byte[] { 0xF0, 0x10, 0xC0, 0x40, 0xF0 };
            // The two 1s are the readPoint and leftOver of the comment above. They drop the first
            // and last bytes, leaving 0x10, 0xC0 and 0x40; the peak is 0xC0, 192/255, about
            // 0.7529.
            Assert.Equal(192 / 255f, recorder.CalculateLevel(eight, 1, 1, use16Bit: false, signed: false), 4);
        }

        [Fact]
        public void PlaybackPlaysPacketsAtTheirVolumeAndRoute()
        {
            var stream = Fresh<IAudioStream>();
            var audio = (AudioManager)phone.GetService(Context.AudioService);
            stream.Initialize(8000, 0.8f);
            Assert.True(stream.Start());
            // The newest track on the speaker is the one Start just opened.
            var track = phone.Speaker.Tracks.Last();
            Assert.Equal((8000, 1, PlayState.Playing, 0.8f), (track.SampleRate, track.ChannelCount, track.PlayState, track.Volume));
            // Starting playback puts the AudioManager in communication mode with the speakerphone
            // off; the end of the test checks that Stop brings the mode back to Normal.
            Assert.Equal((Mode.InCommunication, false), (audio.Mode, audio.SpeakerphoneOn));

            var first = Enumerable.Range(0, 640).Select(i => (byte)i).ToArray();
            var second = new byte[] { 9, 9, 1, 2, 3, 4, 9, 9 };
            stream.AddAudioPacket(first);
            // Offset 2 and count 4 write only 1, 2, 3, 4. Written is the plain concatenation, so
            // packets must reach the track in call order, with no padding.
            stream.AddAudioPacket(second, 2, 4);
            Assert.Equal(first.Concat(new byte[] { 1, 2, 3, 4 }), track.Written);

            stream.SetVolume(0.5f);
            Assert.Equal(0.5f, track.Volume);
            stream.SetSpeakerPhone(true);
            Assert.True(audio.SpeakerphoneOn);
            // Turned back off so the shared AudioManager does not carry speakerphone state into
            // other tests.
            stream.SetSpeakerPhone(false);

            stream.Stop();
            Assert.True(track.Released);
            Assert.Equal(Mode.Normal, audio.Mode);
        }

        [Fact]
        public void PlaybackStartsOnApi24To26()
        {
            var sdk = phone.SdkInt;
            try
            {
                foreach (var api in new[] { BuildVersionCodes.N, BuildVersionCodes.NMr1, BuildVersionCodes.O })
                {
                    phone.SdkInt = api;
                    var stream = Fresh<IAudioStream>();
                    stream.Initialize(8000, 1f);
                    Assert.True(stream.Start());
                    var track = phone.Speaker.Tracks.Last();
                    // Only API 26 (O) is expected to ask for low-latency performance; API 24 and
                    // 25 use None.
                    var mode = api == BuildVersionCodes.O ? AudioTrackPerformanceMode.LowLatency : AudioTrackPerformanceMode.None;
                    Assert.Equal((PlayState.Playing, mode), (track.PlayState, track.PerformanceMode));
                    stream.Stop();
                }
            }
            finally
            {
                phone.SdkInt = sdk;
            }
        }

        [Fact]
        public void StartBeforeInitializeOpensASilentTrackAtTheDeviceRate()
        {
            var stream = Fresh<IAudioStream>();
            Assert.True(stream.Start());
            var track = phone.Speaker.Tracks.Last();
            // Without Initialize, the track takes the speaker's native rate and a volume of 0, so
            // it plays nothing audible.
            Assert.Equal((phone.Speaker.NativeSampleRate, 0f), (track.SampleRate, track.Volume));
            stream.Stop();
        }

        [Fact]
        public void ToneHasItsFrequencyAndDurationUntilStopped()
        {
            var stream = Fresh<IAudioStream>();
            stream.Initialize(8000, 1f);
            stream.GenerateTone(1000, 250, 0.5);
            var track = phone.Speaker.Tracks.Last();
            Assert.Equal(PlayState.Playing, track.PlayState);

            var bytes = track.Written;
            var samples = new short[bytes.Length / 2];
            // The written bytes are reinterpreted as 16-bit samples in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            // Keeping only the first channel of each frame makes the duration and crossing counts
            // correct for mono or stereo tracks.
            var left = samples.Where((s, i) => i % track.ChannelCount == 0).ToArray();
            // For example, 2000 first-channel samples at 8000 Hz give 0.25 s, inside the 245–255
            // ms window.
            var seconds = left.Length / (double)track.SampleRate;
            Assert.InRange(seconds, 0.245, 0.255);
            var crossings = Enumerable.Range(1, left.Length - 1).Count(i => (left[i - 1] < 0) != (left[i] < 0));
            // A sine changes sign twice per cycle, so 1000 Hz over 0.25 s gives about 500
            // crossings, and 500 / 2 / 0.25 = 1000 Hz.
            Assert.InRange(crossings / 2.0 / seconds, 980, 1020);

            stream.StopTone();
            Assert.Equal(PlayState.Stopped, track.PlayState);

            // The next tone releases this tone's track.
            stream.GenerateTone(500, 100, 0.5);
            // Each new tone releases the track of the previous tone.
            Assert.True(track.Released);
            stream.StopTone();
        }

        [Fact]
        public void ToneDuringAVoiceSessionKeepsItsOwnTrackAndAnEndlessToneLoops()
        {
            var stream = Fresh<IAudioStream>();
            stream.Initialize(16000, 0.6f);
            Assert.True(stream.Start());
            var voice = phone.Speaker.Tracks.Last();
            stream.GenerateTone(1000, 250, 0.5, infinite: true);
            var tone = phone.Speaker.Tracks.Last();
            Assert.Equal((PlayState.Playing, PlayState.Playing), (voice.PlayState, tone.PlayState));
            // Loop points run from frame 0 to the end of the buffer, and a loop count of -1 makes
            // the AudioTrack repeat endlessly.
            Assert.Equal((0, tone.BufferSizeInFrames, -1), (tone.LoopStart, tone.LoopEnd, tone.LoopCount));
            int toneBytes = tone.Written.Length;

            stream.AddAudioPacket(new byte[320]);
            stream.StopTone();
            stream.AddAudioPacket(new byte[320]);
            // Both 320-byte packets go to the voice track (640 bytes in all), and the tone track
            // gets no further bytes, even while the tone is stopped.
            Assert.Equal((640, toneBytes), (voice.Written.Length, tone.Written.Length));
            Assert.Equal((PlayState.Playing, PlayState.Stopped), (voice.PlayState, tone.PlayState));

            stream.Stop();
            Assert.True(voice.Released && tone.Released);
        }
    }
}
