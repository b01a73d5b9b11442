using Localization;

namespace BrinoRen.Remote;

/// <summary>The keyed messages of the video codecs; the text is in <see cref="Strings"/>.</summary>
internal static class Translate
{
    public static string Get(string key) => Strings.C(key);
}
