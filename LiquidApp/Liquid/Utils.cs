/*
 * Copies a managed string into unmanaged ANSI memory for callers to free.
 */
using System.Runtime.InteropServices;

namespace Liquid;

public class Utils
{
    public static unsafe sbyte* ToCString(string str) =>
        (sbyte*)Marshal.StringToHGlobalAnsi(str).ToPointer();
}
