namespace jc;

/// <summary>
/// The table's data is not part of the sources. It is filled once with a blank placeholder of the
/// table's size: every entry reads as ASCII spaces, so no accessor fails and nothing readable is
/// stored. The size is the end of the last entry (hK ends at byte 14137) and one slot per accessor
/// (slots 0 to 428).
/// </summary>
internal partial class rz
{
    static rz()
    {
        awl = Enumerable.Repeat((byte)' ', 14137).ToArray();
        awm = new string[429];
    }
}
