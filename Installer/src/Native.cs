/*
 * Declares the Windows window, message and language calls used elsewhere, plus Text, a helper that
 * reads a window's text into a 2048-character buffer. The three SendMessage overloads share one
 * entry point and differ only in how the last argument is marshaled: as a string, as a writable
 * StringBuilder, or as a raw pointer-sized value. Only the string overload records the last
 * Windows error, so Marshal.GetLastWin32Error gives a meaningful result after that call and not
 * after the other two. Window handles are passed through as raw IntPtr values and are not checked
 * before any call.
 */
using System;

static class Native
{
    /// <summary>
    /// The buffer is a raw pointer and its length is passed by reference, so the caller allocates
    /// and frees the buffer, and the call can report back the length it used.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll",EntryPoint="GetUserPreferredUILanguages",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern bool GetUserPreferredUILanguages(uint flags,out uint count,IntPtr buffer,ref uint length);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="IsWindow")]
    internal static extern bool IsWindow(
        IntPtr h);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="IsWindowVisible")]
    internal static extern bool IsWindowVisible(
        IntPtr h);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetDlgItem")]
    internal static extern IntPtr GetDlgItem(
        IntPtr h,
        int id);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetProp",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern IntPtr GetProp(
        IntPtr h,
        string key);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetProp",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern bool SetProp(
        IntPtr h,
        string key,
        IntPtr value);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetLayeredWindowAttributes")]
    internal static extern bool SetLayeredWindowAttributes(
        IntPtr h,
        uint color,
        byte alpha,
        uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="ShowWindow")]
    internal static extern bool ShowWindow(
        IntPtr h,
        int command);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetWindowText",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int GetWindowText(
        IntPtr h,
        System.Text.StringBuilder text,
        int length);

    /// <summary>
    /// SetLastError is set here only, so the caller can read the Windows error code right after
    /// sending a string argument.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SendMessage",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]
    internal static extern IntPtr SendMessage(
        IntPtr h,
        uint m,
        IntPtr w,
        string l);

    /// <summary>
    /// The builder is marshaled as a writable Unicode buffer, so the window can fill it in place
    /// during the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SendMessage",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern IntPtr SendMessage(
        IntPtr h,
        uint m,
        IntPtr w,
        System.Text.StringBuilder l);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SendMessage")]
    internal static extern IntPtr SendMessage(
        IntPtr h,
        uint m,
        IntPtr w,
        IntPtr l);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="PostMessage")]
    internal static extern bool PostMessage(
        IntPtr h,
        uint m,
        IntPtr w,
        IntPtr l);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="IsWindowEnabled")]
    internal static extern bool IsWindowEnabled(
        IntPtr h);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetWindowLong")]
    internal static extern int GetWindowLong(
        IntPtr h,
        int i);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetWindowLong")]
    internal static extern int SetWindowLong(
        IntPtr h,
        int i,
        int value);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetWindowPos")]
    internal static extern bool SetWindowPos(
        IntPtr h,
        IntPtr after,
        int x,
        int y,
        int width,
        int height,
        uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="SetProcessDPIAware")]
    internal static extern bool SetProcessDPIAware();

    [System.Runtime.InteropServices.DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")]
    internal static extern uint GetWindowThreadProcessId(
        IntPtr h,
        out uint pid);

    /// <summary>
    /// Sends message 0x0D with the builder's capacity of 2048 characters as the room available,
    /// then returns whatever the window wrote into the builder; if nothing was written, the result
    /// is an empty string.
    /// </summary>
    internal static string Text(
        IntPtr h)
    {
        var text=new System.Text.StringBuilder(2048);
        SendMessage(
            h,
            0x0D,
            new IntPtr(text.Capacity),
            text);
        return text.ToString();
    }
}
