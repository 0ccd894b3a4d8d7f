// Stand-in for Android.Media (AudioRecord, AudioTrack, AudioManager, SoundPool, AudioAttributes, AudioFormat,
// ExifInterface) and Android.Media.Audiofx (AcousticEchoCanceler). Each device has a microphone that AudioRecord reads
// (what a test fed it, else silence, paced in real time) and a speaker that keeps every AudioTrack and SoundPool made
// on it, with what each was asked to play. Errors are thrown as the Java exceptions Android throws.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using SkiaSharp;

namespace Android.Host
{
    public partial class Device
    {
        public Microphone Microphone { get; } = new Microphone();
        public Speaker Speaker { get; } = new Speaker();

        // The app's res/raw files (named after their Resource.Raw fields, any extension), as Resources.OpenRawResource reads them.
        public string RawResourcesRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources", "raw");

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterAudio()
        {
            ServiceFactories[Android.Content.Context.AudioService] = d => new Android.Media.AudioManager(d);
        }
    }

    // The device's microphone: AudioRecord takes the fed bytes first (in the recorder's own format), then silence.
    public partial class Microphone
    {
        readonly Queue<byte> pending = new Queue<byte>();

        public void Feed(byte[] pcm)
        {
            lock (pending)
                foreach (var b in pcm) pending.Enqueue(b);
        }

        public int Pending { get { lock (pending) return pending.Count; } }

        // While set, the audio server is gone: each read returns ErrorDeadObject (counted in DeadReads), though the
        // record still says it is recording.
        public bool Dead { get; set; }
        int deadReads;
        public int DeadReads => Volatile.Read(ref deadReads);

        internal int DeadRead()
        {
            Interlocked.Increment(ref deadReads);
            return Android.Media.AudioRecord.ErrorDeadObject;
        }

        internal void Read(byte[] buffer, int offset, int count, byte silence)
        {
            lock (pending)
                for (var i = 0; i < count; i++)
                    buffer[offset + i] = pending.Count > 0 ? pending.Dequeue() : silence;
        }
    }

    // What the device was asked to play: every AudioTrack and SoundPool made on it, in order.
    public partial class Speaker
    {
        readonly List<Android.Media.AudioTrack> tracks = new List<Android.Media.AudioTrack>();
        readonly List<Android.Media.SoundPool> soundPools = new List<Android.Media.SoundPool>();
        readonly ManualResetEventSlim loadsReleased = new ManualResetEventSlim(true);

        // The output's rate, taken by a track whose format names none.
        public int NativeSampleRate { get; set; } = 48000;
        public bool HasEchoCanceler { get; set; } = true;

        // While true, SoundPool loads wait, so a test can act before a load completes.
        public bool HoldSoundLoads
        {
            get => !loadsReleased.IsSet;
            set { if (value) loadsReleased.Reset(); else loadsReleased.Set(); }
        }

        public IReadOnlyList<Android.Media.AudioTrack> Tracks { get { lock (tracks) return tracks.ToArray(); } }
        public IReadOnlyList<Android.Media.SoundPool> SoundPools { get { lock (soundPools) return soundPools.ToArray(); } }

        int nextSession;
        internal int NewSessionId() => Interlocked.Increment(ref nextSession);
        internal void Add(Android.Media.AudioTrack t) { lock (tracks) tracks.Add(t); }
        internal void Add(Android.Media.SoundPool p) { lock (soundPools) soundPools.Add(p); }
        internal void WaitForLoadRelease() => loadsReleased.Wait();
    }
}

namespace Android.Content.Res
{
    public partial class Resources
    {
        public partial class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }

        // A raw resource is the file under the device's RawResourcesRoot named after the id's field in a Resource.Raw class.
        public System.IO.Stream OpenRawResource(int id)
        {
            // Android resolves the id through the app's compiled resource table. This stub instead
            // takes the first public static int field with the id's value in any type named Raw
            // nested in one named Resource. It then takes the first file in RawResourcesRoot whose
            // name without extension matches that field, ignoring case.
            var name = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t.Name == "Raw" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id)?.Name;
            var root = device.RawResourcesRoot;
            var file = name == null || !Directory.Exists(root) ? null
                : Directory.GetFiles(root).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            if (file == null) throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
            return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}

namespace Android.Media
{
    public enum Encoding { Invalid = 0, Default = 1, Pcm16bit = 2, Pcm8bit = 3, PcmFloat = 4 }

    [Flags]
    public enum ChannelIn { Default = 1, Left = 4, Right = 8, Front = 16, Mono = 16, Stereo = 12 }

    [Flags]
    public enum ChannelOut { Default = 1, FrontLeft = 4, FrontRight = 8, Mono = 4, Stereo = 12 }

    public enum AudioSource { Default = 0, Mic = 1, VoiceUplink = 2, VoiceDownlink = 3, VoiceCall = 4, Camcorder = 5, VoiceRecognition = 6, VoiceCommunication = 7 }

    public enum State { Uninitialized = 0, Initialized = 1, NoStaticData = 2 }

    public enum RecordState { Stopped = 1, Recording = 3 }

    public enum PlayState { Stopped = 1, Paused = 2, Playing = 3 }

    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5, Dtmf = 8 }

    public enum AudioContentType { Unknown = 0, Speech = 1, Music = 2, Movie = 3, Sonification = 4 }

    public enum AudioUsageKind { Unknown = 0, Media = 1, VoiceCommunication = 2, VoiceCommunicationSignalling = 3, Alarm = 4, Notification = 5, NotificationRingtone = 6, Game = 14 }

    public enum AudioTrackMode { Static = 0, Stream = 1 }

    public enum AudioTrackPerformanceMode { None = 0, LowLatency = 1, PowerSaving = 2 }

    public enum Mode { Invalid = -2, Current = -1, Normal = 0, Ringtone = 1, InCall = 2, InCommunication = 3 }

    [Flags]
    public enum VolumeNotificationFlags { ShowUi = 1, AllowRingerModes = 2, PlaySound = 4, RemoveSoundAndVibrate = 8, Vibrate = 16 }

    // ExifInterface's orientation values.
    public enum Orientation { Undefined = 0, Normal = 1, FlipHorizontal = 2, Rotate180 = 3, FlipVertical = 4, Transpose = 5, Rotate90 = 6, Transverse = 7, Rotate270 = 8 }

    internal static class Pcm
    {
        internal const int MinRate = 4000, MaxRate = 192000;

        internal static int BytesPerSample(Encoding e) =>
            e == Encoding.Pcm8bit ? 1 : e == Encoding.Pcm16bit || e == Encoding.Default ? 2 : e == Encoding.PcmFloat ? 4 : 0;

        internal static int Channels(int mask) => mask == 1 ? 1 : Math.Max(1, System.Numerics.BitOperations.PopCount((uint)mask));
    }

    public partial class AudioAttributes : Java.Lang.Object
    {
        public AudioContentType ContentType { get; private set; }
        public AudioUsageKind Usage { get; private set; }
        public Stream VolumeControlStream { get; private set; } = Stream.Music;

        public partial class Builder : Java.Lang.Object
        {
            readonly AudioAttributes a = new AudioAttributes();

            /// <summary>
            /// Only the volume stream is set here. Android's builder also derives usage and content
            /// type from the legacy stream (music gives media usage and music content), so in this
            /// stub Usage and ContentType keep their previous values, Unknown by default.
            /// </summary>
            public Builder SetLegacyStreamType(Stream streamType) { a.VolumeControlStream = streamType; return this; }
            public Builder SetContentType(AudioContentType contentType) { a.ContentType = contentType; return this; }

            public Builder SetUsage(AudioUsageKind usage)
            {
                a.Usage = usage;
                a.VolumeControlStream = usage == AudioUsageKind.VoiceCommunication ? Stream.VoiceCall
                    : usage == AudioUsageKind.Alarm ? Stream.Alarm
                    : usage == AudioUsageKind.Notification || usage == AudioUsageKind.NotificationRingtone ? Stream.Notification
                    : a.VolumeControlStream;
                return this;
            }

            public AudioAttributes Build() => new AudioAttributes { ContentType = a.ContentType, Usage = a.Usage, VolumeControlStream = a.VolumeControlStream };
        }
    }

    public partial class AudioFormat : Java.Lang.Object
    {
        public Encoding Encoding { get; private set; } = Encoding.Pcm16bit;
        // 0 means unspecified: the track takes the output's rate.
        public int SampleRate { get; private set; }
        public ChannelOut ChannelMask { get; private set; } = ChannelOut.Mono;
        public int ChannelCount => Pcm.Channels((int)ChannelMask);

        public partial class Builder : Java.Lang.Object
        {
            Encoding encoding = Encoding.Pcm16bit;
            int rate;
            ChannelOut mask = ChannelOut.Mono;

            public Builder SetEncoding(Encoding encoding)
            {
                if (Pcm.BytesPerSample(encoding) == 0) throw new Java.Lang.IllegalArgumentException("Invalid encoding " + encoding);
                this.encoding = encoding == Encoding.Default ? Encoding.Pcm16bit : encoding;
                return this;
            }

            public Builder SetSampleRate(int sampleRate)
            {
                if (sampleRate != 0 && (sampleRate < Pcm.MinRate || sampleRate > Pcm.MaxRate))
                    throw new Java.Lang.IllegalArgumentException("Invalid sample rate " + sampleRate);
                rate = sampleRate;
                return this;
            }

            /// <summary>
            /// Any mask is taken here, zero included, where Android's builder throws
            /// IllegalArgumentException for a zero mask. In this stub a zero mask counts as one
            /// channel, since Pcm.Channels never gives less than one.
            /// </summary>
            public Builder SetChannelMask(ChannelOut channelMask) { mask = channelMask; return this; }

            public AudioFormat Build() => new AudioFormat { Encoding = encoding, SampleRate = rate, ChannelMask = mask };
        }
    }

    public partial class AudioRecord : Java.Lang.Object
    {
        public const int Error = -1;
        public const int ErrorBadValue = -2;
        public const int ErrorInvalidOperation = -3;
        public const int ErrorDeadObject = -6;

        // The device's capture period: the smallest buffer it takes is this many milliseconds of audio.
        const int MinBufferMillis = 40;

        readonly Device device = Device.Current;
        readonly object gate = new object();
        readonly Stopwatch clock = new Stopwatch();
        readonly int frameSize;
        long framesDelivered;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            var channels = ChannelCountOf(channelConfig);
            var bytes = Pcm.BytesPerSample(audioFormat);
            if (sampleRateInHz < Pcm.MinRate || sampleRateInHz > Pcm.MaxRate) throw new Java.Lang.IllegalArgumentException(sampleRateInHz + "Hz is not a supported sample rate.");
            if (channels == 0) throw new Java.Lang.IllegalArgumentException("Unsupported channel configuration.");
            if (bytes == 0) throw new Java.Lang.IllegalArgumentException("Unsupported sample encoding.");
            frameSize = channels * bytes;
            if (bufferSizeInBytes < 1 || bufferSizeInBytes % frameSize != 0) throw new Java.Lang.IllegalArgumentException("Invalid audio buffer size.");
            // The source is only stored: every source reads the same Microphone, and an
            // out-of-range value is not rejected. Android's constructor throws
            // IllegalArgumentException for an invalid audio source.
            AudioSource = audioSource;
            SampleRate = sampleRateInHz;
            ChannelCount = channels;
            AudioFormat = audioFormat == Encoding.Default ? Encoding.Pcm16bit : audioFormat;
            BufferSizeInFrames = bufferSizeInBytes / frameSize;
            AudioSessionId = device.Speaker.NewSessionId();
            State = State.Initialized;
        }

        public AudioSource AudioSource { get; }
        public int SampleRate { get; }
        public int ChannelCount { get; }
        public Encoding AudioFormat { get; }
        public int BufferSizeInFrames { get; }
        public int AudioSessionId { get; }
        public State State { get; private set; }
        public RecordState RecordingState { get; private set; } = RecordState.Stopped;

        static int ChannelCountOf(ChannelIn c) =>
            c == ChannelIn.Default || c == ChannelIn.Mono || c == ChannelIn.Left || c == ChannelIn.Right ? 1 : c == ChannelIn.Stereo ? 2 : 0;

        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat)
        {
            var channels = ChannelCountOf(channelConfig);
            var bytes = Pcm.BytesPerSample(audioFormat);
            if (channels == 0 || bytes == 0 || sampleRateInHz < Pcm.MinRate || sampleRateInHz > Pcm.MaxRate)
                return ErrorBadValue;
            // The size comes from a fixed 40 ms, not from the audio hardware as on Android. For
            // example, 16000 Hz mono 16-bit gives 640 frames times 1 channel times 2 bytes, 1280
            // bytes.
            return (int)Math.Ceiling(sampleRateInHz * MinBufferMillis / 1000.0) * channels * bytes;
        }

        public void StartRecording()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("startRecording() called on an uninitialized AudioRecord.");
            lock (gate)
            {
                if (RecordingState == RecordState.Recording) return;
                RecordingState = RecordState.Recording;
                framesDelivered = 0;
                clock.Restart();
            }
        }

        public void Stop()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("stop() called on an uninitialized AudioRecord.");
            lock (gate)
            {
                RecordingState = RecordState.Stopped;
                Monitor.PulseAll(gate);
            }
        }

        public void Release()
        {
            lock (gate)
            {
                RecordingState = RecordState.Stopped;
                State = State.Uninitialized;
                Monitor.PulseAll(gate);
            }
        }

        // The read blocks: it returns once the audio it hands back has been "captured", i.e. after its real-time duration.
        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State != State.Initialized) return ErrorInvalidOperation;
            if (audioData == null || offsetInBytes < 0 || sizeInBytes < 0 || offsetInBytes + sizeInBytes > audioData.Length)
                return ErrorBadValue;
            if (device.Microphone.Dead) return device.Microphone.DeadRead();
            var frames = sizeInBytes / frameSize;
            lock (gate)
            {
                if (RecordingState != RecordState.Recording) return ErrorInvalidOperation;
                var due = TimeSpan.FromSeconds((framesDelivered + frames) / (double)SampleRate);
                for (var left = due - clock.Elapsed; RecordingState == RecordState.Recording && left > TimeSpan.Zero; left = due - clock.Elapsed)
                    Monitor.Wait(gate, (int)Math.Ceiling(left.TotalMilliseconds));
                if (RecordingState != RecordState.Recording) return 0;
                framesDelivered += frames;
            }
            var n = frames * frameSize;
            device.Microphone.Read(audioData, offsetInBytes, n, AudioFormat == Encoding.Pcm8bit ? (byte)0x80 : (byte)0);
            return n;
        }
    }

    public partial class AudioTrack : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ErrorBadValue = -2;
        public const int ErrorInvalidOperation = -3;

        readonly MemoryStream written = new MemoryStream();
        readonly int frameSize;

        public AudioTrack(AudioAttributes attributes, AudioFormat format, int bufferSizeInBytes, AudioTrackMode mode, int sessionId)
        {
            var device = Device.Current;
            Attributes = attributes ?? throw new Java.Lang.IllegalArgumentException("Illegal null AudioAttributes");
            if (format == null) throw new Java.Lang.IllegalArgumentException("Illegal null AudioFormat");
            SampleRate = format.SampleRate == 0 ? device.Speaker.NativeSampleRate : format.SampleRate;
            ChannelCount = format.ChannelCount;
            AudioFormat = format.Encoding;
            Mode = mode;
            frameSize = ChannelCount * Pcm.BytesPerSample(AudioFormat);
            if (bufferSizeInBytes < 1 || bufferSizeInBytes % frameSize != 0) throw new Java.Lang.IllegalArgumentException("Invalid audio buffer size.");
            BufferSizeInFrames = bufferSizeInBytes / frameSize;
            AudioSessionId = sessionId > 0 ? sessionId : device.Speaker.NewSessionId();
            State = mode == AudioTrackMode.Static ? State.NoStaticData : State.Initialized;
            device.Speaker.Add(this);
        }

        [Obsolete]
        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
            : this(new AudioAttributes.Builder().SetLegacyStreamType(streamType).Build(),
                  new AudioFormat.Builder().SetEncoding(audioFormat).SetSampleRate(sampleRateInHz).SetChannelMask(channelConfig).Build(),
                  bufferSizeInBytes, mode, 0)
        {
        }

        public AudioAttributes Attributes { get; }
        public int SampleRate { get; }
        public int ChannelCount { get; }
        public Encoding AudioFormat { get; }
        public AudioTrackMode Mode { get; }
        public AudioTrackPerformanceMode PerformanceMode { get; internal set; }
        public int BufferSizeInFrames { get; }
        public int AudioSessionId { get; }
        public State State { get; private set; }
        public PlayState PlayState { get; private set; } = PlayState.Stopped;

        // What a test reads back: every byte written (16-bit samples little-endian), the volume, loop points, release.
        public byte[] Written { get { lock (written) return written.ToArray(); } }
        public float Volume { get; private set; } = 1f;
        public int LoopStart { get; private set; }
        public int LoopEnd { get; private set; }
        public int LoopCount { get; private set; }
        public bool Released { get; private set; }

        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State == State.Uninitialized || AudioFormat == Encoding.PcmFloat) return ErrorInvalidOperation;
            if (audioData == null || offsetInBytes < 0 || sizeInBytes < 0 || offsetInBytes + sizeInBytes > audioData.Length
                || sizeInBytes % Pcm.BytesPerSample(AudioFormat) != 0)
                return ErrorBadValue;
            return Keep(audioData, offsetInBytes, sizeInBytes);
        }

        public int Write(short[] audioData, int offsetInShorts, int sizeInShorts)
        {
            if (State == State.Uninitialized || AudioFormat != Encoding.Pcm16bit) return ErrorInvalidOperation;
            if (audioData == null || offsetInShorts < 0 || sizeInShorts < 0 || offsetInShorts + sizeInShorts > audioData.Length)
                return ErrorBadValue;
            var bytes = new byte[sizeInShorts * 2];
            Buffer.BlockCopy(audioData, offsetInShorts * 2, bytes, 0, bytes.Length);
            return Keep(bytes, 0, bytes.Length) / 2;
        }

        int Keep(byte[] data, int offset, int count)
        {
            lock (written)
            {
                // A static track holds at most its buffer.
                if (Mode == AudioTrackMode.Static)
                    count = (int)Math.Min(count, (long)BufferSizeInFrames * frameSize - written.Length);
                written.Write(data, offset, count);
                if (State == State.NoStaticData && count > 0) State = State.Initialized;
            }
            return count;
        }

        public void Play()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("play() called on uninitialized AudioTrack.");
            PlayState = PlayState.Playing;
        }

        public void Stop()
        {
            if (State != State.Initialized) throw new Java.Lang.IllegalStateException("stop() called on uninitialized AudioTrack.");
            PlayState = PlayState.Stopped;
        }

        // Drops audio queued and not yet played; the stand-in plays nothing aloud, so what was written stays on record.
        public void Flush()
        {
        }

        public void Release()
        {
            PlayState = PlayState.Stopped;
            State = State.Uninitialized;
            Released = true;
        }

        public int SetVolume(float gain)
        {
            if (State == State.Uninitialized) return ErrorInvalidOperation;
            Volume = Math.Clamp(gain, 0f, 1f);
            return Success;
        }

        public int SetLoopPoints(int startInFrames, int endInFrames, int loopCount)
        {
            if (Mode != AudioTrackMode.Static || State == State.Uninitialized || PlayState == PlayState.Playing) return ErrorInvalidOperation;
            if (loopCount != 0 && (startInFrames < 0 || startInFrames >= BufferSizeInFrames || startInFrames >= endInFrames || endInFrames > BufferSizeInFrames))
                return ErrorBadValue;
            LoopStart = startInFrames;
            LoopEnd = endInFrames;
            LoopCount = loopCount;
            return Success;
        }

        public partial class Builder : Java.Lang.Object
        {
            int bufferSize = -1;
            AudioAttributes attributes;
            AudioFormat format;
            AudioTrackMode mode = AudioTrackMode.Stream;
            AudioTrackPerformanceMode performanceMode;

            public Builder SetBufferSizeInBytes(int bufferSizeInBytes)
            {
                if (bufferSizeInBytes <= 0) throw new Java.Lang.IllegalArgumentException("Invalid buffer size " + bufferSizeInBytes);
                bufferSize = bufferSizeInBytes;
                return this;
            }

            public Builder SetAudioAttributes(AudioAttributes attributes) { this.attributes = attributes ?? throw new Java.Lang.IllegalArgumentException("Illegal null AudioAttributes argument"); return this; }
            public Builder SetAudioFormat(AudioFormat format) { this.format = format ?? throw new Java.Lang.IllegalArgumentException("Illegal null AudioFormat argument"); return this; }
            public Builder SetTransferMode(AudioTrackMode mode) { this.mode = mode; return this; }
            // Added in API 26.
            public Builder SetPerformanceMode(AudioTrackPerformanceMode performanceMode)
            {
                if (Device.Current.SdkInt < Android.OS.BuildVersionCodes.O) throw new Java.Lang.NoSuchMethodError("setPerformanceMode");
                this.performanceMode = performanceMode;
                return this;
            }

            public AudioTrack Build()
            {
                var a = attributes ?? new AudioAttributes.Builder().SetUsage(AudioUsageKind.Media).Build();
                // Without a format this stub makes a mono 16-bit track, where Android's builder
                // falls back to stereo 16-bit. A caller relying on that default gets half the
                // frame size here.
                var f = format ?? new AudioFormat.Builder().Build();
                // Without a size, a streaming track gets what the device takes as its minimum.
                var size = bufferSize > 0 ? bufferSize : Pcm.Channels((int)f.ChannelMask) * Pcm.BytesPerSample(f.Encoding) * Math.Max(1, (f.SampleRate == 0 ? Device.Current.Speaker.NativeSampleRate : f.SampleRate) / 50);
                return new AudioTrack(a, f, size, mode, 0) { PerformanceMode = performanceMode };
            }
        }
    }

    public partial class AudioManager : Java.Lang.Object
    {
        /// <summary>
        /// These maxima are fixed for every device in this stub; on Android they depend on the
        /// device.
        /// </summary>
        static readonly Dictionary<Stream, int> maxVolume = new Dictionary<Stream, int>
        {
            [Stream.VoiceCall] = 5, [Stream.System] = 7, [Stream.Ring] = 7, [Stream.Music] = 15,
            [Stream.Alarm] = 7, [Stream.Notification] = 7, [Stream.Dtmf] = 15,
        };

        /// <summary>
        /// Each AudioManager starts from these fixed levels and keeps its own copy, so a level set
        /// through one instance is not seen through another. On Android, stream volumes are
        /// system-wide state.
        /// </summary>
        readonly Dictionary<Stream, int> volume = new Dictionary<Stream, int>
        {
            [Stream.VoiceCall] = 4, [Stream.System] = 5, [Stream.Ring] = 5, [Stream.Music] = 8,
            [Stream.Alarm] = 6, [Stream.Notification] = 5, [Stream.Dtmf] = 11,
        };

        internal AudioManager(Device device)
        {
        }

        /// <summary>
        /// Mode and SpeakerphoneOn are plain values on this instance with no effect on audio
        /// routing. On Android both are system-wide audio state.
        /// </summary>
        public Mode Mode { get; set; } = Mode.Normal;
        public bool SpeakerphoneOn { get; set; }

        public int GetStreamMaxVolume(Stream streamType) => maxVolume.TryGetValue(streamType, out var v) ? v : throw new Java.Lang.IllegalArgumentException("Bad stream type " + streamType);

        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
            var max = GetStreamMaxVolume(streamType);
            lock (volume) volume[streamType] = Math.Clamp(index, 0, max);
        }
    }

    public partial class SoundPool : Java.Lang.Object
    {
        public interface IOnLoadCompleteListener
        {
            void OnLoadComplete(SoundPool soundPool, int sampleId, int status);
        }

        public partial class LoadCompleteEventArgs : EventArgs
        {
            public LoadCompleteEventArgs(SoundPool soundPool, int sampleId, int status)
            {
                SoundPool = soundPool;
                SampleId = sampleId;
                Status = status;
            }

            public SoundPool SoundPool { get; }
            public int SampleId { get; }
            public int Status { get; }
        }

        // One loaded (or loading) sound, with what it was loaded from.
        public partial class Sample
        {
            public int Id { get; internal set; }
            public object Source { get; internal set; }
            public byte[] Data { get; internal set; }
            public bool Loaded { get; internal set; }
            public int Status { get; internal set; }
        }

        // One Play call that started a stream; its volumes follow SetVolume, and Stopped is set by Stop, a stolen
        // stream slot or Release.
        public partial class StreamPlay
        {
            public int StreamId { get; internal set; }
            public int SampleId { get; internal set; }
            public float LeftVolume { get; internal set; }
            public float RightVolume { get; internal set; }
            public int Priority { get; internal set; }
            public int Loop { get; internal set; }
            public float Rate { get; internal set; }
            public bool Stopped { get; internal set; }
        }

        readonly Device device = Device.Current;
        readonly object gate = new object();
        readonly List<Sample> samples = new List<Sample>();
        readonly List<StreamPlay> plays = new List<StreamPlay>();
        readonly List<int> stops = new List<int>();
        readonly List<(int StreamId, float Left, float Right)> volumeChanges = new List<(int, float, float)>();
        Task loading = Task.CompletedTask;
        IOnLoadCompleteListener listener;
        int nextStream;

        [Obsolete]
        public SoundPool(int maxStreams, Stream streamType, int srcQuality)
            : this(maxStreams, new AudioAttributes.Builder().SetLegacyStreamType(streamType).Build())
        {
        }

        SoundPool(int maxStreams, AudioAttributes attributes)
        {
            MaxStreams = maxStreams;
            Attributes = attributes;
            device.Speaker.Add(this);
        }

        public event EventHandler<LoadCompleteEventArgs> LoadComplete;

        public int MaxStreams { get; }
        public AudioAttributes Attributes { get; }
        public bool Released { get; private set; }
        public IReadOnlyList<Sample> Samples { get { lock (gate) return samples.ToArray(); } }
        public IReadOnlyList<StreamPlay> Plays { get { lock (gate) return plays.ToArray(); } }
        public IReadOnlyList<int> Stops { get { lock (gate) return stops.ToArray(); } }
        public IReadOnlyList<(int StreamId, float Left, float Right)> VolumeChanges { get { lock (gate) return volumeChanges.ToArray(); } }

        // Waits until every load asked for so far has completed and its callback has run.
        public bool WaitForLoads(int millisecondsTimeout) => loading.Wait(millisecondsTimeout);

        // Raw resources are read through the context's resources, as Android does; a missing id throws from there.
        public int Load(Android.Content.Context context, int resId, int priority)
        {
            byte[] data;
            using (var s = context.Resources.OpenRawResource(resId))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                data = m.ToArray();
            }
            return Enqueue(resId, () => data);
        }

        public int Load(Java.IO.FileDescriptor fd, long offset, long length, int priority)
        {
            if (fd == null) return 0;
            return Enqueue(fd, () =>
            {
                using (var f = new FileStream(fd.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var data = new byte[Math.Max(0, Math.Min(length, f.Length - offset))];
                    f.Position = offset;
                    f.ReadExactly(data, 0, data.Length);
                    return data;
                }
            });
        }

        // Loads run one after another off the caller's thread; each then reports through LoadComplete and the listener.
        int Enqueue(object source, Func<byte[]> read)
        {
            Sample sample;
            lock (gate)
            {
                if (Released) return 0;
                sample = new Sample { Id = samples.Count + 1, Source = source };
                samples.Add(sample);
                loading = loading.ContinueWith(_ => device.Run(() =>
                {
                    device.Speaker.WaitForLoadRelease();
                    try { sample.Data = read(); }
                    catch (Exception) { sample.Status = 1; }
                    lock (gate) sample.Loaded = !Released && sample.Status == 0;
                    LoadComplete?.Invoke(this, new LoadCompleteEventArgs(this, sample.Id, sample.Status));
                    listener?.OnLoadComplete(this, sample.Id, sample.Status);
                }), TaskScheduler.Default);
            }
            return sample.Id;
        }

        public int Play(int soundID, float leftVolume, float rightVolume, int priority, int loop, float rate)
        {
            lock (gate)
            {
                var sample = samples.FirstOrDefault(s => s.Id == soundID);
                if (Released || sample == null || !sample.Loaded) return 0;
                var playing = plays.Where(p => !p.Stopped).ToList();
                if (playing.Count >= MaxStreams)
                {
                    // A full pool takes the slot of its lowest-priority (then oldest) stream, unless the new one ranks lower.
                    var victim = playing.OrderBy(p => p.Priority).ThenBy(p => p.StreamId).First();
                    if (victim.Priority > priority) return 0;
                    victim.Stopped = true;
                }
                var play = new StreamPlay
                {
                    StreamId = ++nextStream, SampleId = soundID, LeftVolume = Math.Clamp(leftVolume, 0f, 1f),
                    RightVolume = Math.Clamp(rightVolume, 0f, 1f), Priority = priority, Loop = loop, Rate = Math.Clamp(rate, 0.5f, 2f),
                };
                plays.Add(play);
                return play.StreamId;
            }
        }

        StreamPlay Live(int streamID) => plays.FirstOrDefault(p => p.StreamId == streamID && !p.Stopped);

        public void Stop(int streamID)
        {
            lock (gate)
            {
                stops.Add(streamID);
                var p = Live(streamID);
                if (p != null) p.Stopped = true;
            }
        }

        public void SetVolume(int streamID, float leftVolume, float rightVolume)
        {
            lock (gate)
            {
                volumeChanges.Add((streamID, leftVolume, rightVolume));
                var p = Live(streamID);
                if (p == null) return;
                p.LeftVolume = Math.Clamp(leftVolume, 0f, 1f);
                p.RightVolume = Math.Clamp(rightVolume, 0f, 1f);
            }
        }

        public void Release()
        {
            lock (gate)
            {
                Released = true;
                foreach (var p in plays) p.Stopped = true;
            }
        }

        public partial class Builder : Java.Lang.Object
        {
            int maxStreams = 1;
            AudioAttributes attributes;

            public Builder SetMaxStreams(int maxStreams)
            {
                if (maxStreams <= 0) throw new Java.Lang.IllegalArgumentException("Strictly positive value required for the maximum number of streams");
                this.maxStreams = maxStreams;
                return this;
            }

            public Builder SetAudioAttributes(AudioAttributes attributes) { this.attributes = attributes ?? throw new Java.Lang.IllegalArgumentException("Invalid null AudioAttributes"); return this; }

            public SoundPool Build() => new SoundPool(maxStreams, attributes ?? new AudioAttributes.Builder().SetUsage(AudioUsageKind.Media).Build());
        }
    }

    // Reads the orientation tag of a JPEG; other tags are not kept, so they give the caller's default.
    public partial class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        readonly int orientation = -1;

        public ExifInterface(string filename)
        {
            var bytes = File.ReadAllBytes(filename);
            var head = System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 65536));
            // A file without the Exif marker in its first 64 KiB keeps no orientation, so
            // GetAttributeInt returns the caller's default. Android's ExifInterface reads tags
            // from other image formats as well.
            if (!head.Contains("Exif\0\0")) return;
            using (var codec = SKCodec.Create(new SKMemoryStream(bytes)))
                if (codec != null) orientation = (int)codec.EncodedOrigin;
        }

        public int GetAttributeInt(string tag, int defaultValue) => tag == TagOrientation && orientation > 0 ? orientation : defaultValue;
    }
}

namespace Android.Media.Audiofx
{
    public partial class AudioEffect : Java.Lang.Object
    {
        internal AudioEffect() { }
    }

    public partial class AcousticEchoCanceler : AudioEffect
    {
        AcousticEchoCanceler() { }

        /// <summary>
        /// Availability is the Speaker's HasEchoCanceler flag rather than a query of the device's
        /// effects. Create below ignores the session id it is given, where Android attaches the
        /// effect to that audio session.
        /// </summary>
        public static bool IsAvailable => Device.Current.Speaker.HasEchoCanceler;

        // Null where the device has none.
        public static AcousticEchoCanceler Create(int audioSession) => IsAvailable ? new AcousticEchoCanceler() : null;
    }
}
