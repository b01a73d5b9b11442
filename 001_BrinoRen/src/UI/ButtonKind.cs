/*
 * Lists four button styles, from Primary through Danger.
 */
namespace BrinoRen.UI;

internal enum ButtonKind
{
    Primary,
    Secondary,
    Subtle,
    Danger
}
