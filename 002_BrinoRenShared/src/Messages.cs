namespace BrinoRen.Shared;

// Primo messaggio del viewer sul canale cifrato: chi si collega.
public sealed class HelloMessage
{
    public string? Name { get; set; }
    public string? Id { get; set; }
    public string? UserName { get; set; }
    public string? Version { get; set; }
    // Gettone che il relay ha rilasciato al viewer per il suo ID, legato a questo canale.
    public string? Attestation { get; set; }
}

// Inizio di un file: il corpo arriva nei FileChunk con lo stesso TransferId.
public sealed class FileStartMessage
{
    public int TransferId { get; set; }
    public string? Name { get; set; }
    public long Size { get; set; }
    // Answer to a FileGet: its request id (0 = a file sent unasked).
    public int RequestId { get; set; }
    // Drop on the remote view: the point (streamed-area pixels) whose folder receives the file.
    public int? DropX { get; set; }
    public int? DropY { get; set; }
    // Upload from the file manager: the host folder being browsed.
    public string? Folder { get; set; }
}

// Dal device, prima dell'accesso non presidiato: parametri della password e identita' del device.
public sealed class AuthChallengeMessage
{
    public string Salt { get; set; } = "";
    public int Iterations { get; set; }
    // Chiave pubblica del device (SPKI ECDSA P-256, base64) e firma del binding del canale.
    public string? HostKey { get; set; }
    public string? HostSignature { get; set; }
}

// Dal device: gli schermi che puo' trasmettere; Current e' -1 per tutti insieme.
public sealed class ScreenListMessage
{
    public List<ScreenEntry> Screens { get; set; } = new();
    public int Current { get; set; }
}

public sealed class ScreenEntry
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
}

// Dal viewer: credenziali di amministratore per l'elevazione sul device.
public sealed class CredentialsMessage
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
}
