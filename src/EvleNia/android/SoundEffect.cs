using System;

using Android.Media;
using Android.OS;
using Android.Content;
using Android.Content.Res;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.android.SoundEffect))]
namespace EvleNia.android
{
    /// <summary>
    /// Android Implementation of sound playing interface
    /// </summary>
    public class SoundEffect : IMediaPlayers, IDisposable
    {
        #region property member
        /// <summary>
        /// Set only by the load callback once the sample whose id equals the number of sounds
        /// (the SoundType names but none) has loaded; nothing shown reads it before playback.
        /// </summary>
        bool isSoundPoolLoaded { get; set; }
        bool isDispose { get; set; }
        private Context _Context;
        private SoundPool soundPool;
        private int CurrentMediaID { get; set; } = -1;
        // The last stream id Play gave each sound type, for SetVolume.
        private int[] streamIds = new int[Enum.GetNames(typeof(Media.SoundType)).Length];
        // The sample id Load gave each sound type; 0 (nothing) where its asset did not open.
        private int[] sampleIds = new int[Enum.GetNames(typeof(Media.SoundType)).Length];
        #endregion property member

        #region Constructor

    /// <summary>
    /// default constructor
    /// </summary>
        public SoundEffect()
        {
            PrepareResource();
        }

        /// <summary>
        /// The finalizer disposes only when Dispose has not already run, so the pool is not
        /// released twice by this path.
        /// </summary>
        ~SoundEffect()
        {
            if (!isDispose)
                Dispose();
        }

        /// <summary>
        /// release sound source from memory
        /// </summary>
        public void Dispose()
        {
            // Set before releasing so the finalizer skips a second Dispose; Dispose itself has no
            // guard, so calling it twice releases the pool twice.
            isDispose = true;
            soundPool.LoadComplete -= soundPool_LoadComplete;
            soundPool.Release();
        }
        #endregion Constructor

        #region prepare resource for playing sound

        void PrepareResource()
        {
            _Context = Platform.AppContext;
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                var audioAttributes = new AudioAttributes.Builder()
                    .SetContentType(AudioContentType.Music)
                    .SetUsage(AudioUsageKind.Notification)
                    .Build();

                // On this path only one stream can sound at a time, so a new Play may cut off the
                // sound already playing, including a looping one.
                var maxStreams = 1;

                soundPool = new SoundPool.Builder()
                    .SetMaxStreams(maxStreams)
                    .SetAudioAttributes(audioAttributes)
                    .Build();
            }
            else
            {
                // This path allows three streams at once, unlike the one-stream builder path
                // above.
                soundPool = new SoundPool(3, Android.Media.Stream.Music, 1);
            }

            soundPool.LoadComplete += soundPool_LoadComplete;

            LoadSounds();
        }

        private void soundPool_LoadComplete(object sender, SoundPool.LoadCompleteEventArgs e)
        {
            // "none" is never loaded. With four names the pool loads three samples (ids 1 to 3),
            // so this id only matches if the pool numbers samples from 1 and every load succeeds.
            var count = Enum.GetNames(typeof(Media.SoundType)).Length - 1;
            if (e.SampleId == count)
                isSoundPoolLoaded = true;
        }

        void LoadSounds()
        {

            // Each type keeps the sample id its load returns, and playSound plays that; "none" has
            // no sound and is skipped.
            foreach (var s in Enum.GetValues(typeof(Media.SoundType)))
            {
                if ((Media.SoundType)s == Media.SoundType.none)
                    continue;

                // A missing or unreadable asset is skipped silently; its type keeps sample id 0 and
                // plays nothing.
                try
                {
                    var soundFile = Media.GetSoundFile((Media.SoundType)s);
                    var afd = _Context.Assets.OpenFd(soundFile);
                    sampleIds[(int)s] = soundPool.Load(afd.FileDescriptor, afd.StartOffset, afd.Length, 1);
                }
                catch (Exception)
                {
                }
            }
            }
            #endregion prepare resource for playing sound

            #region PlaySound

            /// <summary>
            /// Play sound effect sound each sound loaded is selected by SoundType
            /// each sound stream won't stop until it's finished
            /// </summary>
            /// <param name="es"></param>
            /// <param name="vol"></param>
            int playSound(Media.SoundType es, float vol = 1, int loop = 0)
        {
            // -1 means nothing was started: "none" was passed, or Play threw.
            var strmId = -1;
            try
            {
                if (es != Media.SoundType.none)
                    strmId = streamIds[(int)es] = soundPool.Play(sampleIds[(int)es], vol, vol, 1, loop, 1);
            }
            catch
            { }
            return strmId;
        }

        public void PlaySound(Media.SoundType es, float vol = 1.0f)
        {
            playSound(es, vol);
        }

        public void PlaySound(string sound, float volume = 1.0f)
        {
            var st = Media.GetSoundType(sound);
            playSound(st, volume);
        }

        public void PlayUntilStop(Media.SoundType stype, float volume)
        {
            // Only the last looping stream id is kept, so the earlier loop is stopped first, as
            // the one-stream pool does by itself.
            StopPlaying();
            CurrentMediaID = playSound(stype, volume, -1);
        }

        public void PlayUntilStop(string sname, float volume)
        {
            var st = Media.GetSoundType(sname);
            StopPlaying();
            CurrentMediaID = playSound(st, volume, -1);
        }

        public void SetVolume(float volume)
        {
            var len = Enum.GetNames(typeof(Media.SoundType)).Length;
            for (var i = 0; i < len; i++)
            {
                // SoundPool.SetVolume takes the stream id Play returned for each type.
                soundPool.SetVolume(streamIds[i], volume, volume);
            }
        }

        public void StopPlaying()
        {
            // -1 means no loop is tracked, so a repeated call is a no-op.
            if (CurrentMediaID >= 0)
            {
                soundPool.Stop(CurrentMediaID);
                CurrentMediaID = -1;
            }
        }

        public void StopAlarm()
        {
            StopPlaying();
        }

        public void SetBackgroundSound(bool isOn)
        {
        }

        public void ContinueInBackground(bool yes)
        {
        }

        public void ToggleLight(bool active)
        {
        }

        public void ToggleLED(int duration = 2000)
        {
        }

        public Android.Net.Uri Uri(string sound)
        {
            var st = Media.GetSoundType(sound);
            // The Uri of the sound's asset in the app.
            return Android.Net.Uri.Parse("file:///android_asset/" + Media.GetSoundFile(st));
        }
        #endregion PlaySound
    }
}
