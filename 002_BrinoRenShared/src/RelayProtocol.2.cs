namespace BrinoRen.Shared;

// Codici degli errori che il relay manda per rispondere ai comandi dei client.
// Il bello di tenerli in un unico posto e' che non sbagliamo via una lettera:
// device, viewer e relay devono parlare esattamente la stessa lingua.
public static class RelayErrorCodes
{
    /// <summary>
    /// These strings are compared exactly on every side, so changing one breaks older devices and
    /// viewers.
    /// </summary>
    public const string IdTaken = "id_taken";
    public const string Offline = "offline";
    public const string NoAnswer = "no_answer";
    public const string BadRequest = "bad_request";
    public const string RateLimited = "rate_limited";
    public const string License = "license";
}

// Il campo "op" che compare nei messaggi trasportati dal relay, in un unico posto.
public static class RelayOps
{
    /// <summary>
    /// Most commands pair with a reply: register/registered, ping/pong, status/statuses,
    /// observe/observed, attest/attested.
    /// </summary>
    public const string Register = "register";
    public const string Registered = "registered";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string Connect = "connect";
    public const string Incoming = "incoming";
    public const string Join = "join";
    public const string Paired = "paired";
    public const string Error = "error";

    // Risoluzione dell'ID negli indirizzi per il percorso diretto.
    public const string Lookup = "lookup";
    public const string Candidates = "candidates";
    public const string Direct = "direct";

    // Il viewer chiede quali desktop sono online.
    public const string Status = "status";
    public const string Statuses = "statuses";

    public const string Observe = "observe";
    public const string Observed = "observed";

    public const string Attest = "attest";
    public const string Attested = "attested";

    /// <summary>
    /// The wire value is just "check" and its reply "checked", shorter than the constant names.
    /// </summary>
    public const string CheckAttestation = "check";
    public const string AttestationChecked = "checked";
}

// DirectConnection's names for the same ops, so clients and relay speak one set.
public static partial class RelayProtocol
{
    public const string OpPeerStatusReq = RelayOps.Observe, OpPeerStatusRes = RelayOps.Observed;
    public const string OpStatusBatchReq = RelayOps.Status, OpStatusBatchRes = RelayOps.Statuses;
    public const string OpLanEndpointReq = RelayOps.Lookup, OpLanEndpointRes = RelayOps.Candidates;
    // Sent to the host's own listener on a direct link; DirectLicense only names that route, it unlocks nothing.
    public const string OpConnReq = RelayOps.Direct, OpConnOk = RelayOps.Paired, DirectLicense = RelayOps.Direct;
}

// Tasti del mouse, come li manda il viewer. Codici di byte fissi: cambiarli romperebbe la compatibilita' tra versioni.
public enum RemoteMouseButton : byte
{
    /// <summary>
    /// The viewer sends these as single bytes, so the values must stay fixed.
    /// </summary>
    Left = 0,
    Right = 1,
    Middle = 2,
}

// Qualita' della trasmissione video.
public enum VideoQuality : byte
{
    /// <summary>
    /// Sent as a byte in the VideoQuality message; Auto is 0, the zero value.
    /// </summary>
    Auto = 0,
    High = 1,
    Balanced = 2,
    Fast = 3,
    // Names the viewer uses for the same values.
    Speed = Fast,
    Clarity = High,
}
