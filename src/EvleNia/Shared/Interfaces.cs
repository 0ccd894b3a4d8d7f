/*
 * Declares eight service contracts for the shared app: peer links over Nearby, Bluetooth classic
 * and LE, audio capture and playback, sounds and keypad clicks, font glyphs, locale and device
 * details, and file selection with chunked reads and writes. Most I/O calls are async and return a
 * Task<bool>. INearBy also exposes events and takes two handlers in Initialize, of the same types
 * as the pair that PACKAGE's constructor takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace EvleNia
{
    // The platform services the shared app reaches through DependencyService: each holds the public
    // members of its Android implementation, bar the ones that take Android types.
    public interface INearBy
    {
        /// <summary>
        /// Carries SyncFileEventArgs: Receive with a SyncFilePacket frame, or ConnectionLost for
        /// the peer at Address.
        /// </summary>
        event EventHandler<SyncFileEventArgs> OnSyncFileEvent;
        event EventHandler<StreamEventArgs> OnStreamReceived;

        void Initialize(EventHandler<ServerEventArgs> serverevent, EventHandler<SocketEventArgs> socketevent);
        bool IsAdvertised { get; }
        void StartListening(string userid);
        void StopListening();
        Task StartServer(string userid);
        void StopServer();

        bool IsInDiscovery { get; }
        void StartDiscovery();
        void CancelDiscovery();
        Task<bool> WriteNBSocketAsync(string userid, string address, PT packetType, byte[] json = null);
        List<string> GetUnknownNBConnection();
        void UpdateNBConnection(string userid, string address);

        Task<bool> WriteBTSocketAsync(string address, PT packetType, byte[] json = null);
        /// <summary>
        /// WriteBTFileAsync has two overloads. This one addresses a peer with a PT and content. The
        /// one further down sends raw bytes, and its timeout defaults to 20, against 100 for
        /// SyncFileClientWriteAsync.
        /// </summary>
        Task<bool> WriteBTFileAsync(string address, PT packetType, byte[] json);

        Task<bool> ConnectBTStreamServer(string address);
        Task<bool> ConnectBTStreamAsync(string address);
        void DisconnectBTStreamServer(string address);
        void SetVoipBTStreamVolume(float vol);
        void SetVoipBTStreamMute(bool isMute);
        void VoipBTStreamStartListening(string userid, string address);
        void VoipBTStreamStopListening();
        Task WriteBTStreamAsync(string address, byte[] bytes);

        bool IsSyncFileServerConnected { get; }
        Task<bool> SyncFileClientConnect(string address);
        Task<bool> ConnectBTFileAsync(string address);
        void SyncFileClientDisconnect(string address);
        void SyncFileServerListeningStart(string address, Xing.SYNC_FILE_PARAMETER parameter);
        void SyncFileServerListeningStop();
        Task<bool> SyncFileClientWriteAsync(byte[] bytes, int timeout = 100);
        Task<bool> WriteBTFileAsync(byte[] bytes, int timeout = 20);

        /// <summary>
        /// Each LE write has two overloads: one takes a PT and optional content, and the other
        /// takes bytes that are already built.
        /// </summary>
        Task<bool> WriteLESocketAsync(string address, PT packetType, byte[] json = null);
        Task<bool> WriteLESocketAsync(string address, byte[] bytes);
        Task<bool> WriteLEPacketAsync(string address, PT packetType, byte[] json);
        Task<bool> WriteLEPacketAsync(string address, byte[] bytes);
        Task<bool> ConnectLESocketAsync(string address);
        Task<bool> DisconnectLESocketAsync(string address);
        Task<byte[]> GetLESocketAsync(string address);
        Task<bool> ReadLESocketAsync(string address);
        /// <summary>
        /// These four calls have the same parameter and return types as the four LE socket calls
        /// above.
        /// </summary>
        Task<bool> ConnectSocket(string address);
        Task<bool> DisconnectSocket(string address);
        Task<byte[]> GetSocket(string address);
        Task<bool> ReadSocket(string address);
        Task<bool> WriteDID(byte[] bytes);
        Task<bool> ReEnableWriteDID();

        bool IsLEScanning { get; }
        void StartLEScanning();
        void StopLEScanning();
        void StartLEOpportunisticScanning();
        Task ReScanAsync();
        List<string> GetUnknownLEConnection();
        void UpdateLEConnection(string userid, string address);
        void RemoveLEConnection(string leid);

        Task<bool> ConnectLEStreamServer(string address);
        void DisconnectLEStreamServer();
        Task<bool> WriteLEStreamAsync(byte[] bytes);
        /// <summary>
        /// Verification goes by address: LeStartVerify begins it and LeIsVerified asks after it.
        /// LeGetNotVerify returns a single string, not a list.
        /// </summary>
        string LeGetNotVerify();
        bool LeIsVerified(string address);
        void LeStartVerify(string address);
    }

    public interface IAudioRecorder
    {
        // Raised with each recorded buffer; the buffer is reused, so handlers copy it.
        event EventHandler<byte[]> OnBroadcast;
        bool IsVoipSupported(int channelCount, int sampleRate, out int bufferSize);
        bool Start();
        bool Stop();
        bool GetProximity();
        void Mute();
        void UnMute();
        void SetGain(byte data);
        /// <summary>
        /// The defaults read buffer as 16-bit signed little-endian samples; each can be overridden
        /// for other formats.
        /// </summary>
        float CalculateLevel(byte[] buffer, int readPoint = 0, int leftOver = 0, bool use16Bit = true, bool signed = true, bool bigEndian = false);
    }

    public interface IAudioStream
    {
        void Initialize(int sampleRate, float volume);
        bool Start();
        void Stop();
        void AddAudioPacket(byte[] packet);
        /// <summary>
        /// Takes only a slice of the packet, which suits StreamEventArgs, whose Packet is valid
        /// only up to Length: pass Packet, 0 and Length.
        /// </summary>
        void AddAudioPacket(byte[] packet, int offset, int count);
        void SetVolume(float val);
        void SetSpeakerPhone(bool isSpeaker);
        void GenerateTone(double freqHz, int durationMs, double volume, bool infinite = false);
        void StopTone();
    }

    public interface IMediaPlayers
    {
        void PlaySound(Media.SoundType es, float vol = 1.0f);
        /// <summary>
        /// Media.GetSoundType turns such a name into a SoundType, e.g. "Sounds/ring.wav" into ring,
        /// and anything unknown into none, which has no sound.
        /// </summary>
        void PlaySound(string sound, float volume = 1.0f);
        void PlayUntilStop(Media.SoundType stype, float volume);
        void PlayUntilStop(string sname, float volume);
        void SetVolume(float volume);
        void StopPlaying();
        void StopAlarm();
        void SetBackgroundSound(bool isOn);
        void ContinueInBackground(bool yes);
        void ToggleLight(bool active);
        void ToggleLED(int duration = 2000);
    }

    public interface IKeypadSound
    {
        void Initialize();
        void PlaySound(int soundId);
        /// <summary>
        /// KeypadSound lists the clicks in the same order as the Resource.Raw ids, which rise by
        /// one from Back to ZeroKeypad.
        /// </summary>
        void PlaySound(KeypadSound id);
    }

    public interface IFontConvertor
    {
        byte[] FontToByteArray(TrueType trueType, string fontIcon, Xamarin.Forms.Color color, int size = 32);
        double MeasureTextSize(string text, double width, double fontSize, string fontName = null);
    }

    public interface ILocalize
    {
        void SetLocale(CultureInfo ci);
        CultureInfo GetCurrentCultureInfo();
        string GetCurrentLocale();
        bool Is24HourFormat();
        string UniqueID { get; }
        string ManufacturerID { get; }
        string Id { get; }
        string AppVersion { get; }
        string ConnectedSSID { get; }
        string ConnectedMacAddress { get; }
        string ConnectedGateway { get; }
    }

    public interface IMultiFileSelector
    {
        void SelectFile(string title);
        bool OpenOutputStream(string path);
        /// <summary>
        /// Reads take a long index and an int count, the same widths as Index and Count in a
        /// SyncFilePacket header, so a frame's fields can be passed as they are.
        /// </summary>
        Task<byte[]> ReadOutputStream(long index, int count);
        void CloseOutputStream();
        bool CreateInputStream(string collectionName, string filename, SyncFileType fileType);
        Task<bool> WriteInputStream(long index, int count, byte[] data);
        void CloseInputStream(bool withBroadcast = false);
        void RemoveInputStream();
    }
}
