/*
 * Plays incoming PCM audio on an Android AudioTrack set up for voice calls, and plays generated
 * tones on a second track. Initialize stores the sample rate and volume that Start reads when it
 * builds the streaming mono track, so it must come first. Start also turns the speakerphone off
 * and puts the AudioManager in communication mode. AddAudioPacket writes bytes into the started
 * track, and Stop flushes and releases both tracks and returns the audio mode to normal.
 * GenerateTone and StopTone manage the tone track apart from the stream's started state.
 */
using System;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Media.Audiofx;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.android.AudioStream))]
namespace EvleNia.android
{
    public class AudioStream : IAudioStream
    {
        /// <summary>
        /// audioTrack carries the stream; toneTrack belongs to GenerateTone and is released by the
        /// next GenerateTone or by Stop.
        /// </summary>
        private AudioTrack audioTrack;
        private AudioTrack toneTrack;
        private AudioManager audioManager;
        private bool isStarted;

        private int _SampleRate { get; set; }
        /// <summary>
        /// Fixed at construction and used as the streaming track's buffer on every construction
        /// path.
        /// </summary>
        private int _BufferByteSize { get; set; } = Xing.AudioStreamSampleSize;
        /// <summary>
        /// The voice-call stream's maximum index, read once; SetVolume scales by it below Lollipop.
        /// </summary>
        private int _MaxVolume { get; set; }
        private float _Volume { get; set; }

        Encoding audioFormat = Xing.AudioBitPerSample == 16 ? Encoding.Pcm16bit : Encoding.Pcm8bit;

        public AudioStream()
        {
            audioManager = (AudioManager)Application.Context.GetSystemService(Context.AudioService);
            _MaxVolume = audioManager.GetStreamMaxVolume(Android.Media.Stream.VoiceCall);
        }

        ~AudioStream()
        {

        }
        /// <summary>
        /// No checks are made; _SampleRate stays 0 if this is never called before Start.
        /// </summary>
        public void Initialize(int sampleRate, float volume)
        {
            _SampleRate = sampleRate;
            _Volume = volume;
        }

        /// <summary>
        /// Returns true only after the track is built and playing; any exception releases a partly
        /// built track and leaves isStarted false.
        /// </summary>
        public bool Start()
        {
            if (!isStarted)
            {
                try
                {
                    // The builders exist from Lollipop; below it the legacy constructor, which needs neither, runs.
                    var attributes = Build.VERSION.SdkInt < BuildVersionCodes.Lollipop ? null : new AudioAttributes.Builder()
                        .SetLegacyStreamType(Android.Media.Stream.VoiceCall)
                        .SetContentType(AudioContentType.Speech)
                        .SetUsage(AudioUsageKind.VoiceCommunication)
                        .Build();

                    var format = Build.VERSION.SdkInt < BuildVersionCodes.Lollipop ? null : new AudioFormat.Builder()
                        .SetEncoding(audioFormat)
                        .SetSampleRate(_SampleRate)
                        .SetChannelMask(ChannelOut.Mono)
                        .Build();

                    // Three construction paths by API level. Above O the attributes/format
                    // constructor is used, at M and below the legacy stream-type constructor, and
                    // in between the builder, with low-latency mode at O (the setter exists from O).
                    if (Build.VERSION.SdkInt > BuildVersionCodes.O)
                        audioTrack = new AudioTrack(attributes, format, _BufferByteSize, AudioTrackMode.Stream, 0);
                    else if (Build.VERSION.SdkInt <= BuildVersionCodes.M)
                        audioTrack = new AudioTrack(Android.Media.Stream.VoiceCall, _SampleRate, ChannelOut.Mono, audioFormat, _BufferByteSize, AudioTrackMode.Stream);
                    else
                    {
                        var builder = new AudioTrack.Builder()
                            .SetBufferSizeInBytes(_BufferByteSize)
                            .SetAudioAttributes(attributes)
                            .SetAudioFormat(format)
                            .SetTransferMode(AudioTrackMode.Stream);
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                            builder.SetPerformanceMode(AudioTrackPerformanceMode.LowLatency);
                        audioTrack = builder.Build();
                    }

                    // Attaches an echo canceler to the playback session when the device offers
                    // one.
                    if (AcousticEchoCanceler.IsAvailable)
                        AcousticEchoCanceler.Create(audioTrack.AudioSessionId);

                    // Sets the earpiece route and communication mode before playback begins.
                    SetSpeakerPhone(false);

                    // Below Lollipop the volume is not applied here; SetVolume uses the stream
                    // volume there.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                        audioTrack.SetVolume(_Volume);

                    audioTrack.Play();

                    // Above O the mode is set again after Play; at O and below the mode set by
                    // SetSpeakerPhone stays.
                    if (Build.VERSION.SdkInt > BuildVersionCodes.O)
                        audioManager.Mode = Mode.InCommunication;

                    isStarted = true;
                }

                // A track built before the failure is released, since Stop skips it.
                catch (Exception) { audioTrack?.Release(); }
            }
            return isStarted;
        }

        /// <summary>
        /// The finally resets the mode and isStarted even if a release throws, so a later Start
        /// builds a new track.
        /// </summary>
        public void Stop()
        {
            if (isStarted)
            {
                try
                {
                    audioTrack.Flush();
                    audioTrack.Stop();
                    audioTrack.Release();
                    toneTrack?.Release();
                    toneTrack = null;
                }
                catch (Exception) { }
                finally
                {
                    if (audioManager != null) audioManager.Mode = Mode.Normal;
                    isStarted = false;
                }
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so a packet written before Start, while audioTrack is null, is
        /// silently dropped.
        /// </summary>
        public void AddAudioPacket(byte[] packet)
        {
            try
            {
                audioTrack.Write(packet, 0, packet.Length);
            }
            catch (Exception) { }
        }

        public void AddAudioPacket(byte[] packet, int offset, int count)
        {
            try
            {
                audioTrack.Write(packet, offset, count);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The value is kept for the next Start. From Lollipop it sets the track gain; below it, it
        /// sets the voice-call stream index to val times the maximum, truncated, e.g. 0.5 with a
        /// maximum of 5 gives 2.
        /// </summary>
        public void SetVolume(float val)
        {
            try
            {
                _Volume = val;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    if (audioTrack != null)
                        audioTrack.SetVolume(val);
                }
                else
                {
                    if (audioManager != null)
                        audioManager.SetStreamVolume(Android.Media.Stream.VoiceCall, (int)(val * _MaxVolume), VolumeNotificationFlags.PlaySound);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both branches set communication mode; only SpeakerphoneOn differs.
        /// </summary>
        public void SetSpeakerPhone(bool isSpeaker)
        {
            try
            {
                if (audioManager != null)
                {
                    if (isSpeaker)
                    {
                        audioManager.Mode = Mode.InCommunication;
                        audioManager.SpeakerphoneOn = true;
                    }
                    else
                    {
                        audioManager.Mode = Mode.InCommunication;
                        audioManager.SpeakerphoneOn = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Cleared by StopTone so a second StopTone does nothing.
        /// </summary>
        private bool isToneGenerating { get; set; }
        /// <summary>
        /// Builds interleaved stereo 16-bit samples for the whole duration and plays them on a
        /// fresh AudioTrack of the tone's own, after releasing the previous tone's.
        /// </summary>
        public void GenerateTone(double freqHz, int durationMs, double volume, bool infinite = false)
        {
            // Out-of-range volume resets to full rather than clamping, e.g. 1.5 or -0.2 both
            // become 1.
            if (volume > 1 || volume < 0) volume = 1;
            // Counts two interleaved samples for each of 44100 frames a second; 5 ms gives 441,
            // which is cleared to 440 so left and right samples stay paired.
            int mNumSamples = (int)(88200 * (durationMs / 1000d)) & ~1; //clears the least significant bit
            short[] mSamples = new short[mNumSamples];
            //generating the sound wave
            for (int i = 0; i < mNumSamples; i += 2)
            {
                // The phase counts frames (i / 2) at the 44100 frames a second the buffer is sized for.
                short sample = (short)(volume * Math.Sin(2 * Math.PI * (i / 2) / (44100d / freqHz)) * 32767);
                mSamples[i] = sample;
                mSamples[i + 1] = sample;
            }

            // The tone's own buffer holds the 16-bit samples written.
            var toneByteSize = mNumSamples * 2;
            // The previous tone's track is released before a new one replaces it.
            toneTrack?.Release();
            //creating an AudioTrack object
            if (Build.VERSION.SdkInt > BuildVersionCodes.O)
            {
                var attributes = new AudioAttributes.Builder()
                .SetLegacyStreamType(Android.Media.Stream.Music)
                .SetContentType(AudioContentType.Music)
                .SetUsage(AudioUsageKind.Game)
                .Build();

                var format = new AudioFormat.Builder()
                    .SetEncoding(audioFormat)
                    .SetSampleRate(44100)
                    .SetChannelMask(ChannelOut.Stereo)
                    .Build();

                // Static mode: the whole buffer is written once, then played.
                toneTrack = new AudioTrack(attributes, format, toneByteSize, AudioTrackMode.Static, 0);
            }
            else
                toneTrack = new AudioTrack(Android.Media.Stream.VoiceCall, 44100, ChannelOut.Stereo, audioFormat, toneByteSize, AudioTrackMode.Static);
            //writing the sound wave to AudioTrack
            toneTrack.Write(mSamples, 0, mNumSamples);
            // Loops over every frame (stereo, so half the sample count) with -1 for endless
            // repeats, e.g. 440 samples loop frames 0 to 220.
            if (infinite)
                toneTrack.SetLoopPoints(0, mSamples.Length / 2, -1);
            isToneGenerating = true;

            toneTrack.Play();
        }

        /// <summary>
        /// Only stops the tone's track; the next tone or Stop releases it.
        /// </summary>
        public void StopTone()
        {
            if (isToneGenerating)
            {
                isToneGenerating = false;
                toneTrack?.Stop();
            }
        }
    }
}
