/*
 * Immutable notice record: identifier, security flag, title, text and link.
 */
namespace BrinoRen;

internal sealed record AppNotice(string Id, bool IsSecurity, string Title, string Text, Uri Url);
