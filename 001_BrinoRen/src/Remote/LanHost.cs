using Localization;

namespace BrinoRen.Remote;

/// <summary>The keyed messages of the code prompt and clipboard sharing; the text is in <see cref="Strings"/>.</summary>
internal static class LanHost
{
    public static string Tr(string key) => Strings.C(key);
}
