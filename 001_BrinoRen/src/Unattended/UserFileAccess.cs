using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace BrinoRen.Unattended;

/// <summary>
///     Esegue il lavoro sui file per conto dell’utente che ha effettuato l’accesso, non con i privilegi di sistema,
///     quando gira come servizio.
///     Fuori dal servizio l’azione prosegue senza alcuna identità speciale.
/// </summary>
internal static class UserFileAccess
{
    /// <summary>
    ///     Il messaggio mostrato quando nessun utente è connesso: il percorso dipende dall’account da usare, quindi non
    ///     esiste un valore sensato da predefinire.
    /// </summary>
    public const string NoUserMessage = "Nessun utente ha effettuato l'accesso a Windows su quel PC: i file sono disponibili dopo l'accesso.";

    /// <summary>Esegue <paramref name="action" /> con l’identità di una sessione utente quando gira come servizio.</summary>
    public static T Run<T>(Func<T> action)
    {
        // Outside the service there is no other identity to borrow, so the action runs as the
        // current process.
        if (!AppMode.IsServiceAgent)
        {
            return action();
        }

        // The token comes from the console session only; if nobody is signed in there, the call
        // fails and the caller gets the fixed message.
        if (!UnattendedNative.WTSQueryUserToken(UnattendedNative.GetConsoleSessionId(), out var token))
        {
            throw new UnauthorizedAccessException(NoUserMessage);
        }

        // The handle owns the token and closes it when Run returns, even if the action throws.
        using var user = new SafeAccessTokenHandle(token);
        return WindowsIdentity.RunImpersonated(user, action);
    }

    /// <summary>Variante per le azioni senza valore di ritorno.</summary>
    public static void Run(Action action)
    {
        Run<bool>(() =>
        {
            action();
            return true;
        });
    }
}
