using System;
using System.Runtime.InteropServices;

/// <summary>
/// The C runtime calls that ManagedBridge and the marshal context make on native strings
/// </summary>
public static class CRTWrapper
{
    /// <summary>
    /// Copy a unicode string with its terminator into a buffer of size characters
    /// </summary>
    /// <returns>0 on success; 34 (ERANGE) if the string does not fit, with dest emptied</returns>
    public static unsafe int wcscpy_s(char* dest, int size, char* src)
    {
        // A string fits only if its terminator lands within size: with size 4, "abc" returns 0 and
        // "abcd" returns 34.
        for (int i = 0; i < size; i++)
        {
            dest[i] = src[i];
            if (src[i] == '\0')
            {
                return (0);
            }
        }

        // Only the first character is reset; the rest of dest keeps what the loop copied.
        dest[0] = '\0';
        return (34);
    }

    /// <summary>
    /// Read the unicode string that *from points to
    /// </summary>
    public static unsafe string MarshalAs(char** from)
    {
        return new string(*from);
    }

    /// <summary>
    /// Free native memory of the kind that the marshal context's handles allocate
    /// </summary>
    public static unsafe void Free(void* ptr)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }
}
