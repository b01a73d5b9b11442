// Stand-in for RuntimeHelpers.GetSubArray (.NET Core 3.0+), which the compiler needs for array
// ranges such as frame[4..]; net48's RuntimeHelpers lacks it. Declaring this class hides the real
// one inside the assembly, so OffsetToStringData (which `fixed` on a string needs) is handed on to it.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    private static readonly int StringDataOffset = (int)typeof(object).Assembly
        .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;

    public static int OffsetToStringData => StringDataOffset;

    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
