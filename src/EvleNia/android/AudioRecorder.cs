/*
 * Captures microphone audio through an Android AudioRecord and hands each chunk it reads to
 * OnBroadcast subscribers from a background task. IsVoipSupported probes a channel count and
 * sample rate, and when the platform reports a positive minimum buffer size it stores them with
 * that size for the next Start. Start builds a fresh record from the stored settings, begins
 * recording and launches Poll, which keeps reading until the record stops recording or reads fail
 * twice in a row. Stop stops and releases the record. Mute only suppresses the broadcast while
 * reads continue. CalculateLevel separately turns a PCM byte buffer into a peak level.
 */
using System;
using System.Threading.Tasks;
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.android.AudioRecorder))]
namespace EvleNia.android
{
    public class AudioRecorder : IAudioRecorder
    {
        /// <summary>
        /// The one record shared by prepare, Start, Stop, Poll and Active; prepare replaces it on
        /// each Start.
        /// </summary>
        private AudioRecord audioSource;
        
        private event EventHandler<bool> OnActiveChanged;
        /// <summary>
        /// Raised from the Poll task with each exception a read throws; that read still counts
        /// toward the failure limit.
        /// </summary>
        private event EventHandler<Exception> OnException;

        /// <summary>
        /// Guards Start and Stop so repeated calls do nothing; Start sets it only after recording
        /// and polling have begun, so a failed Start leaves it false.
        /// </summary>
        private bool isStarted;

        /// <summary>
        /// IsRecording and IsMute together gate the broadcast in Poll; Start sets IsRecording to
        /// true and IsMute to false.
        /// </summary>
        private bool IsRecording { get; set; }
        private bool IsMute { get; set; }
        
        /// <summary>
        /// Raised with the same reused buffer on every full read, so handlers must copy the data
        /// before the next read overwrites it.
        /// </summary>
        public event EventHandler<byte[]> OnBroadcast;

        /// <summary>
        /// Derived from the live record, so audioSource must be set; any format other than 16-bit
        /// PCM reports 8.
        /// </summary>
        private int _BitsPerSample
        {
            get
            {
                //I'm not sure if there's a better way to get this information
                return audioSource.AudioFormat == Encoding.Pcm16bit ? 16 : 8; //AudioFormat.Pcm16bit == 2, AudioFormat.Pcm8bit == 3
            }
        }

        /// <summary>
        /// Defaults prepare uses when IsVoipSupported never succeeded; a successful call overwrites
        /// the buffer size, rate and channel count.
        /// </summary>
        private int _BufferSize { get; set; } = 640;
        private int _SampleRate { get; set; } = 8000;
        private int _ChannelCount { get; set; }

        private bool Active
        {
            get
            {
                // Reads the field once so the null check and the state read see the same record.
                var source = audioSource;
                if (source == null) return false;
                return source.RecordingState == RecordState.Recording;
            }
        }

        /// <summary>
        /// Candidate tables findAudioRecord walks: every rate, then each encoding, then each
        /// channel mask.
        /// </summary>
        private int[] mSampleRates = new int[] { 8000, 11025, 22050, 44100 };
        private int[] mSampleSizes = new int[] { 128, 256, 512, 1024, 2048, 4096 };
        private Encoding[] mEncodings = new Encoding[] { Encoding.Pcm8bit, Encoding.Pcm16bit };
        private ChannelIn[] mChannelIn = new ChannelIn[] { ChannelIn.Mono, ChannelIn.Stereo, ChannelIn.Default };
        /// <summary>
        /// Bytes requested per read in Poll, fixed at construction and independent of _BufferSize.
        /// </summary>
        int PollSize = Xing.AudioStreamSampleSize;
        /// <summary>
        /// Only a successful IsVoipSupported changes this from mono.
        /// </summary>
        ChannelIn channels = ChannelIn.Mono;
        Encoding audioFormat = Xing.AudioBitPerSample == 16 ? Encoding.Pcm16bit : Encoding.Pcm8bit;

        public AudioRecorder()
        {
        }

        /// <summary>
        /// Supported means GetMinBufferSize returns a positive size for the mask, rate and fixed
        /// format; a zero or negative error code returns false and leaves the stored settings as
        /// they were. Any count other than 2 is treated as mono, e.g. 3 gives the mono mask while
        /// _ChannelCount stores 3. An exception gives bufferSize 0 and false.
        /// </summary>
        public bool IsVoipSupported(int channelCount, int sampleRate, out int bufferSize)
        {
            try
            {
                ChannelIn mask;
                switch (channelCount)
                {
                    case 1:
                        mask = ChannelIn.Mono;
                        break;
                    case 2:
                        mask = ChannelIn.Stereo;
                        break;
                    default:
                        mask = ChannelIn.Mono;
                        break;
                }

                bufferSize = AudioRecord.GetMinBufferSize(sampleRate, mask, audioFormat);

                if (bufferSize > 0)
                {
                    channels = mask;
                    _ChannelCount = channelCount;
                    _SampleRate = sampleRate;
                    _BufferSize = bufferSize;
                    return true;
                }

                return false;
            }
            catch
            {
                bufferSize = 0;
                return false;
            }
        }

        /// <summary>
        /// Builds a record on the voice-communication source from the stored rate, mask, format and
        /// buffer size; if it does not reach Initialized it is released and false is returned, with
        /// the released record still held in audioSource.
        /// </summary>
        private bool prepare()
        {
            if (audioSource != null) Stop();

            audioSource = new AudioRecord(
                // Hardware source of recording.
                AudioSource.VoiceCommunication,
                // Frequency
                _SampleRate,
                // Mono or Stereo
                channels,
                // Audio encoding
                audioFormat,
                // Length of the audio clip.
                _BufferSize);

            if (audioSource.State == State.Initialized)
                return true;

            audioSource.Release();
            return false;
        }

        /// <summary>
        /// Returns true when already started or when this call started recording; any exception
        /// leaves isStarted false.
        /// </summary>
        public bool Start()
        {
            if (!isStarted)
            {
                try
                {
                    if (prepare())
                    {
                        // The flags are set before StartRecording and before the poll task exists,
                        // so the first successful read is broadcast.
                        IsRecording = true;
                        IsMute = false;
                        audioSource.StartRecording();
                        OnActiveChanged?.Invoke(this, true);

                        // Poll runs on a thread-pool task that is not awaited; it ends by itself
                        // once Active turns false.
                        Task.Run(() => Poll(PollSize));

                        isStarted = true;
                    }
                }
                // A record that was built but did not start is released here, since Stop skips it.
                catch (Exception) { audioSource?.Release(); }
            }
            return isStarted;
        }

        /// <summary>
        /// Stops and releases a recording record and raises OnActiveChanged with false; a record
        /// not recording is only released. The finally clears isStarted even if a call throws, so
        /// this always returns false.
        /// </summary>
        public bool Stop()
        {
            if (isStarted)
            {
                try
                {
                    if (Active)
                    {
                        IsRecording = false;
                        audioSource.Stop();
                        audioSource.Release();

                        OnActiveChanged?.Invoke(this, false);
                    }
                    else
                    {
                        audioSource.Release();
                    }
                }
                catch { }
                finally { isStarted = false; }
            }
            return isStarted;
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public bool GetProximity()
        {
            return false;
        }

        /// <summary>
        /// Allocates one buffer per run and reuses it. A non-positive read or an exception raises
        /// failCount, and any positive read resets it; fail, fail leaves failCount at 2, so the
        /// next pass breaks.
        /// </summary>
        private void Poll(int recordSize)
        {
            var pBuffer = new byte[recordSize];
            var failCount = 0;
            var readLength = 0;


            while (Active)
            {
                try
                {
                    if (failCount > 1) break;

                    readLength = audioSource.Read(pBuffer, 0, recordSize);

                    if (readLength > 0)
                    {
                        failCount = 0;

                        if (!IsMute && IsRecording)
                        {
                            // A short read passes only the bytes it read.
                            OnBroadcast?.Invoke(this, readLength == recordSize ? pBuffer : pBuffer.AsSpan(0, readLength).ToArray());

                        }
                    }
                    else
                    {
                        // Every error code counts as a failure, so a record that keeps failing
                        // (e.g. a dead object) ends the loop.
                        failCount++;
                    }
                }
                catch (Exception ex)
                {
                    failCount++;
                    OnException?.Invoke(this, ex);
                }
            }
        }

        /// <summary>
        /// Reads continue while muted; only the broadcast in Poll is skipped.
        /// </summary>
        public void Mute()
        {
            IsMute = true;
        }

        public void UnMute()
        {
            IsMute = false;
        }

        public void SetGain(byte data)
        {
            float g = 2; //Gain . 0-3(float), 1 is default audio with out Gain, 2 is x2 and 3 is x3
            data = (byte)(short)Java.Lang.Math.Min((int)(data * g), Int16.MaxValue);  // = Gain * Data
        }

        /// <summary>
        /// Tries each rate, encoding and channel combination on the Mic source with that
        /// combination's minimum buffer size. The first record reaching Initialized is returned
        /// after its rate, buffer size and channel value are stored; a throwing combination is
        /// skipped, and null is returned if none succeed.
        /// </summary>
        private AudioRecord findAudioRecord()
        {
            foreach (int rate in mSampleRates)
            {

                foreach (Encoding encoding in mEncodings)
                {

                    foreach (ChannelIn channel in mChannelIn)
                    {

                        try
                        {
                            int buffsize = AudioRecord.GetMinBufferSize(rate, channel, encoding);

                            var recorder = new AudioRecord(AudioSource.Mic, rate, channel, encoding, buffsize);

                            if (recorder.State == State.Initialized)
                            {
                                _SampleRate = rate;
                                _BufferSize = buffsize;
                                _ChannelCount = (int)channel;
                                return recorder;
                            }
                        }
                        catch (Exception)
                        {

                        }

                    }

                }

            }

            return null;
        }

        /// <summary>
        /// Full-scale values CalculateLevel divides the peak by, chosen by sample width and
        /// signedness.
        /// </summary>
        static float MAX_8_BITS_SIGNED = 127f;
        static float MAX_8_BITS_UNSIGNED = 255f;
        static float MAX_16_BITS_SIGNED = 32767f;
        static float MAX_16_BITS_UNSIGNED = 65535f;

        /// <summary>
        /// Scans from readPoint up to Length minus leftOver and keeps the largest sample value,
        /// then divides it by the matching full scale. max starts at 0, so a buffer of only
        /// negative samples gives 0. Example: a 16-bit signed little-endian peak of 16384 gives
        /// 16384 / 32767, about 0.5.
        /// </summary>
        public float CalculateLevel(byte[] buffer, int readPoint = 0, int leftOver = 0, bool use16Bit = true, bool signed = true, bool bigEndian = false)
        {
            float levelLinear;
            int max = 0;
            if (use16Bit)
            {
                // Each step reads i + 1, so the scanned span must hold whole byte pairs.
                for (int i = readPoint; i < buffer.Length - leftOver; i += 2)
                {
                    int value = 0;
                    // bit shifting in Java and .NET produce different results,
                    // so must cast all parts of the desired value to desired type
                    int byte0 = bigEndian ? buffer[i] : buffer[i + 1];
                    int byte1 = bigEndian ? buffer[i + 1] : buffer[i];
                    // byte0 is the high byte; the short cast restores the sign, e.g. high 0x80 and
                    // low 0x00 give -32768.
                    if (signed)
                        value = (short)(((short)byte0 << 8) | (byte)byte1);
                    else
                        value = (int)((int)byte0 << 8) | (int)byte1;

                    max = Math.Max(max, value);
                }
            }
            else
            {
                for (int i = readPoint; i < buffer.Length - leftOver; i++)
                {
                    int value = 0;
                    // The sbyte cast reinterprets the byte, e.g. 0xFF gives -1; the unsigned path
                    // keeps 0 to 255.
                    if (signed)
                        value = (sbyte)buffer[i];
                    else
                        value = (short)buffer[i];
                    max = Math.Max(max, value);
                }
            }

            // higher bitrate files use more of the 0 - 1 range, 8 bit files only use a small part of it
            if (signed)
                if (use16Bit)
                    levelLinear = max / MAX_16_BITS_SIGNED;
                else
                    levelLinear = max / MAX_8_BITS_SIGNED;
            else if (use16Bit)
                levelLinear = max / MAX_16_BITS_UNSIGNED;
            else
                levelLinear = max / MAX_8_BITS_UNSIGNED;

            return levelLinear;
        }
    }
}
