// The range indexer on arrays (lines[^maxLines..] in MainForm.ReadLogTail) compiles to
// RuntimeHelpers.GetSubArray, which net48 lacks and no package supplies for it.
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
