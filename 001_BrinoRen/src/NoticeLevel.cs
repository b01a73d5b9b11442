namespace BrinoRen;

/// <summary>The "level" values a published notice may carry.</summary>
internal static class NoticeLevel
{
    public const string Info = "info";

    /// <summary>A security notice: shown in the alert colours and once as a pop-up.</summary>
    public const string Alert = "alert";
}
