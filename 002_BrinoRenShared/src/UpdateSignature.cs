using System.Security.Cryptography;
using System.Text;

namespace BrinoRen.Shared;

// Firma ECDSA della release pubblicata sul canale.
// Il manifest sta sullo stesso server dell'installer: senza firma una manomissione
// li sostituirebbe entrambi e i client aggiornerebbero con roba altrui.
public static class UpdateSignature
{
    private const string Label = "nd-update-v1";

    // La parte che viene firmata: etichetta, versione e gli effetti dell'aggiornamento.
    // Ogni campo entra come "lunghezza:valore" cosi' due campi diversi non possono mai
    // produrre lo stesso insieme di byte.
    public static byte[] Payload(
        string version, string releaseUrl, string releaseNotes, string installerUrl, string installerSha256) =>
        Encoding.UTF8.GetBytes(string.Join("\n",
            new[] { Label, version, releaseUrl, releaseNotes, installerUrl, installerSha256 }
                .Select(field => $"{field.Length}:{field}")));

    // Messaggio dell'amministrazione: campi con la stessa cura dell'aggiornamento, cosi'
    // il testo di uno non vale mai per l'altro ne' per un aggiornamento.
    public static byte[] NoticePayload(
        string id, string level, string title, string text, string url, string expires) =>
        Encoding.UTF8.GetBytes(string.Join("\n",
            new[] { "nd-notice-v1", id, level, title, text, url, expires }
                .Select(field => $"{field.Length}:{field}")));

    /// <summary>
    /// The signature is in the .NET default IEEE P1363 format, so Verify must use the same format.
    /// </summary>
    public static string Sign(ECDsa privateKey, byte[] payload) =>
        Convert.ToBase64String(privateKey.SignData(payload, HashAlgorithmName.SHA256));

    public static bool Verify(string publicKeyBase64, byte[] payload, string signatureBase64)
    {
        // An empty or missing signature counts as invalid without trying to parse a key.
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(payload, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
