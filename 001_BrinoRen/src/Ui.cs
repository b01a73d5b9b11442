namespace BrinoRen;

/// <summary>Short values shown in grid cells.</summary>
internal static class Ui
{
    public const string YesText = "Yes";
}
