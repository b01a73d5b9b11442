// Stand-in for RuntimeHelpers.GetSubArray (.NET Core 3.0+), which the compiler needs for array
// ranges such as frame[4..]; net48's RuntimeHelpers lacks it. Only this member is declared here.
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
