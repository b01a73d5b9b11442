namespace BrinoRen.Shared;

/// <summary>
/// Values travel as one byte on the wire; existing numbers must never be reused or renumbered, and
/// new ones need an unused value.
/// </summary>
public enum MessageType : byte
{
    Hello = 1,
    Accept = 2,
    Reject = 3,
    ScreenInfo = 4,
    Frame = 5,      // dal device al viewer, JPEG di tutto lo schermo (modalita' compatibile)
    FrameTiles = 6, // dal device al viewer: JPEG solo per le zone cambiate
    FrameAck = 7,   // dal viewer al device: il frame precedente e' stato disegnato, mandane un altro
    VideoQuality = 8,   // dal viewer: qualita' scelta per il flusso video
    VideoFrame = 9,     // dal device: frame video codificato
    /// <summary>
    /// Numbered 14 though listed among video messages; 10 to 13 were already taken by input.
    /// </summary>
    VideoCodecSupported = 14, // dal viewer: codec che sa decodificare
    MouseMove = 10,
    MouseButton = 11,
    MouseWheel = 12,
    Key = 13,
    Bye = 20,
    FileStart = 30,
    FileChunk = 31,
    FileEnd = 32,
    FileCancel = 33,
    DirListRequest = 34,
    DirListResult = 35,
    /// <summary>
    /// The device answers with the normal FileStart, FileChunk, FileEnd sequence, or RequestFailed.
    /// </summary>
    FileGet = 36,      // dal viewer al device: chiedi un file, il device risponde come FileStart
    RequestFailed = 37, // dal device: quella richiesta e' andata male, niente trasferimento
    ShareStart = 40,
    ShareFrame = 41,
    ShareStop = 42,
    Chat = 50,
    AuthChallenge = 60,
    AuthProof = 61,
    PasswordRequired = 62,
    AuthFailed = 63,
    TotpRequired = 64,      // dal device: il login vuole anche il codice a 6 cifre
    TotpCode = 65,          // dal viewer: codice a 6 cifre per il secondo fattore

    ClipboardText = 70,
    ClipboardImage = 71,
    ClipboardMode = 72,     // dal viewer: cosa riceve (modalita' copia-incolla)
    ClipboardFilesBegin = 73, // inizio di una copia di file
    ClipboardFilesEnd = 74,   // fine di una copia di file
    ScreenList = 80,        // dal device: lista di tutti gli schermi per scegliere
    /// <summary>
    /// Selection refers to entries sent earlier in ScreenList.
    /// </summary>
    SelectScreen = 81,      // dal viewer: quale schermo trasmettere
    SendSas = 90,
    Reboot = 91,
    // Dal viewer: blocca o sblocca mouse e tastiera locali del device.
    BlockInput = 92,
    // Dal viewer: credenziali per l'elevazione sul device.
    ElevateWithCredentials = 93,
    // Attivita' del mouse dell'utente al device.
    UserMouseActivity = 94,
    // Avviso dell'amministrazione.
    Notice = 95,
    // Dal device ai viewer un attimo prima del Bye per il riavvio del servizio.
    HostRestarting = 89,
    // Audio del device: il formato lo manda il device una volta, i dati un pacchetto alla volta.
    AudioStart = 96,
    /// <summary>
    /// Together with AudioStart, AudioFormat and AudioData, this forms the 96 to 99 block;
    /// HostRestarting sits apart at 89.
    /// </summary>
    AudioStop = 97,
    AudioFormat = 98,
    AudioData = 99,
    // Percorso diretto: offerta e risposta delle candidature, poi il passaggio su quel percorso.
    DirectOffer = 100,
    DirectAnswer = 101,
    TransportSwitch = 102,

    // Names the viewer and the clipboard code use for the same values.
    Ack = FrameAck,
    Screen = Frame,
    TileFrame = FrameTiles,
    ScreenSize = ScreenInfo,
    SetVideoQuality = VideoQuality,
    H264Start = ShareStart,
    H264Frame = ShareFrame,
    ScreenShareStop = ShareStop,
    AudioStreamStart = AudioStart,
    AudioStreamStop = AudioStop,
    AudioStreamPacket = AudioData,
    ClipboardState = ClipboardMode,
    UserActivity = UserMouseActivity,
    SetBlockInput = BlockInput,
    SetAdminCredentials = ElevateWithCredentials,
    RebootHost = Reboot,
    OpenAgentAccountSettings = SendSas,
    /// <summary>From the viewer: 1 asks for 4:4:4 chroma, 0 for the default; a host may ignore it.</summary>
    SetChromaMode = 103,
}
