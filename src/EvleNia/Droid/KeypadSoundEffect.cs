/*
 * Plays keypad sound effects through an Android SoundPool, and is registered as the Xamarin.Forms
 * dependency for IKeypadSound. The constructor builds the pool, sized from the KeypadSound enum on
 * API 21 and later, hooks the load-complete event, and then queues one raw resource per enum value
 * in enum order. Completion events set a loaded flag once the last sample ID arrives, and that
 * flag gates the integer PlaySound overload. The enum overload turns an enum value into a sample
 * ID by its position, so enum order and load order must match. Dispose, or the finalizer if
 * Dispose was never called, releases the pool.
 */
using System;
using System.Collections.Generic;
using Android.Media;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.Droid.KeypadSoundEffect))]
namespace EvleNia.Droid
{
    /// <summary>
    /// Each instance builds and loads its own pool in the constructor, so each one holds its own
    /// copy of the samples until it is disposed.
    /// </summary>
    public class KeypadSoundEffect : IKeypadSound, IDisposable
    {
        SoundPool soundPool;
        /// <summary>
        /// Becomes true only when the completion event for the last-loaded sample arrives, and only
        /// PlaySound(int) checks it.
        /// </summary>
        bool isSoundPoolLoaded { get; set; }
        bool isDispose { get; set; }
        /// <summary>
        /// Holds one raw resource ID per KeypadSound value, in enum order. Its Count is the sample
        /// ID that is expected to complete last.
        /// </summary>
        List<int> soundResources = new List<int>();

        public KeypadSoundEffect()
        {
            Initialize();
        }

        /// <summary>
        /// Runs only if Dispose was not called, and then releases the pool from the finalizer.
        /// </summary>
        ~KeypadSoundEffect()
        {
            if (!isDispose)
                Dispose();
        }

        public void Initialize()
        {
            // AudioAttributes is the newer way of setting the stream type since API 21
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop)
            {
                var audioAttributes = new AudioAttributes.Builder()
                    .SetContentType(AudioContentType.Music)
                    .SetUsage(AudioUsageKind.Game)
                    .Build();

                // Allows one stream per enum name, so every keypad sound can play at the same
                // time. The branch for versions before API 21 is fixed at three streams.
                int maximumSound = System.Enum.GetNames(typeof(KeypadSound)).Length;
                soundPool = new SoundPool.Builder()
                    .SetMaxStreams(maximumSound)
                    .SetAudioAttributes(audioAttributes)
                    .Build();
            }

            else
                //the constructor was deprecated in API 21
                soundPool = new SoundPool(3, Stream.Music, 1);

            // Subscribed before LoadSound queues any sample, so the handler is in place before any
            // completion event can fire.
            soundPool.LoadComplete += LoadSoundComplete;
            LoadSound();
        }

        private void LoadSoundComplete(object sender, SoundPool.LoadCompleteEventArgs e)
        {
            // The pool's one load listener hands each completion to OnLoadComplete.
            OnLoadComplete(soundPool, e.SampleId, e.Status);
        }

        void LoadSound()
        {
            var context = Xamarin.Essentials.Platform.AppContext;
            // Enum.GetValues returns the values ordered by their underlying numbers, and the
            // samples are loaded in that same order.
            Array enumValues = System.Enum.GetValues(typeof(KeypadSound));
            soundResources = new List<int>(enumValues.Length);
            int soundResource = 0;

            foreach (var enumValue in enumValues)
            {
                if (enumValue is KeypadSound ks)
                    switch (ks)
                    {
                        case KeypadSound.Back:
                            soundResource = Resource.Raw.Back;
                            break;
                        case KeypadSound.Clear:
                            soundResource = Resource.Raw.Clear;
                            break;
                        case KeypadSound.Close:
                            soundResource = Resource.Raw.Close;
                            break;
                        case KeypadSound.Delete:
                            soundResource = Resource.Raw.Delete;
                            break;
                        case KeypadSound.Enter:
                            soundResource = Resource.Raw.Enter;
                            break;
                        case KeypadSound.Forward:
                            soundResource = Resource.Raw.Forward;
                            break;
                        case KeypadSound.One:
                            soundResource = Resource.Raw.One;
                            break;
                        case KeypadSound.OneKeypad:
                            soundResource = Resource.Raw.OneKeypad;
                            break;
                        case KeypadSound.QWERTY:
                            soundResource = Resource.Raw.QWERTY;
                            break;
                        case KeypadSound.Reload:
                            soundResource = Resource.Raw.Reload;
                            break;
                        case KeypadSound.Spacebar:
                            soundResource = Resource.Raw.Spacebar;
                            break;
                        case KeypadSound.Zero:
                            soundResource = Resource.Raw.Zero;
                            break;
                        case KeypadSound.ZeroKeypad:
                            soundResource = Resource.Raw.ZeroKeypad;
                            break;
                    }

                // soundResource is not reset on each pass, so a value with no matching case adds
                // and loads the previous resource again. The list still gets exactly one entry per
                // value.
                soundResources.Add(soundResource);
                // Load is asynchronous. The sample ID it returns is discarded, and later code
                // works out each ID from the load order instead.
                soundPool.Load(context, soundResource, 1);
            }
        }

        /// <summary>
        /// Ignored until the last sample has reported load complete; soundId must be a sample ID
        /// returned by SoundPool.Load.
        /// </summary>
        public void PlaySound(int soundId)
        {
            if (isSoundPoolLoaded)
                soundPool.Play(soundId, 1, 1, 1, 0, 1);
        }

        public void PlaySound(KeypadSound id)
        {
            // Maps an enum value to a sample ID by adding one. This matches the load order when
            // the enum's values run 0, 1, 2… and the pool numbers samples from 1: for example, the
            // value 2 plays sample 3. Unlike the int overload, this one does not check the loaded
            // flag.
            soundPool.Play((int)id + 1, 1, 1, 1, 0, 1);
        }

        public void OnLoadComplete(SoundPool soundPool, int sampleId, int status)
        {
            // Because sample IDs count from 1 in load order, the last sample's ID equals the list
            // count: 13 queued sounds finish with ID 13. The status argument is not checked.
            if (sampleId == soundResources.Count)
                isSoundPoolLoaded = true;
        }

        public void Dispose()
        {
            // The flag is set first, so the finalizer skips its own call to Dispose.
            isDispose = true;
            soundPool.Release();
        }
    }
}
