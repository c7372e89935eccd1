/*
 * Lists the friends of the Steam account behind a given steam_api64.dll and prints one record per
 * friend. Main checks the two arguments, hands the library path and expected account id to
 * SteamWorkshop.Start, and resolves the friends, user and utils interfaces. It rejects a wrong app
 * id, passes the user interface and expected id to SteamWorkshop.Session, and then enumerates
 * friends through looked-up flat API functions. Any exception becomes a single error record and
 * exit code 1. The finally block shuts the API down only once Start has returned, and frees
 * whatever buffer Start left in error.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

static class SteamFriendsBridge {
    /// <summary>Flag 4 of ISteamFriends is k_EFriendFlagImmediate: the account's own friends.</summary>
    const int Immediate = 4;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int FriendCount(IntPtr self, int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong FriendByIndex(IntPtr self, int index, int flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr PersonaName(IntPtr self, ulong friend);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int PersonaState(IntPtr self, ulong friend);

    /// <summary>
    /// Returns "" for a null pointer; otherwise counts bytes up to the terminator and decodes only
    /// that many, so the zero byte never reaches the string.
    /// </summary>
    static string Utf8(IntPtr text) {
        // Persona names come back as NUL-terminated UTF-8.
        if (text == IntPtr.Zero) return "";
        int length = 0;
        while (Marshal.ReadByte(text, length) != 0) ++length;
        var bytes = new byte[length];
        Marshal.Copy(text, bytes, 0, length);
        return Encoding.UTF8.GetString(bytes);
    }

    public static int Main(string[] args) {
        // Set only after Start returns, so a Start that throws skips the Shutdown call in finally.
        bool initialized = false;
        // Filled by reference inside Start; freed in finally on success and failure alike whenever
        // it is non-zero.
        IntPtr error = IntPtr.Zero;
        try {
            ulong expected;
            // For example "relative/steam_api64.dll" fails the rooted check and "/x/other.dll"
            // fails the file name check; both surface as the invalid_request error record.
            if (args.Length != 2 || !Path.IsPathRooted(args[0])
                || Path.GetFileName(args[0]) != "steam_api64.dll"
                || !ulong.TryParse(args[1], out expected))
                throw new Exception("invalid_request");
            SteamWorkshop.Start(args[0], expected, ref error);
            initialized = true;
            IntPtr friends = SteamWorkshop.Api<SteamWorkshop.Interface>("SteamFriends_v017").Invoke();
            IntPtr user = SteamWorkshop.Api<SteamWorkshop.Interface>("SteamUser_v023").Invoke();
            IntPtr utils = SteamWorkshop.Api<SteamWorkshop.Interface>("SteamUtils_v010").Invoke();
            // A missing interface or an app id other than 570 ends the run with api_unavailable
            // before any friend is read.
            if (friends == IntPtr.Zero || user == IntPtr.Zero || utils == IntPtr.Zero
                || SteamWorkshop.Api<SteamWorkshop.AppId>("ISteamUtils_GetAppID").Invoke(utils) != 570)
                throw new Exception("api_unavailable");
            SteamWorkshop.Session(user, expected);
            var byIndex = SteamWorkshop.Api<FriendByIndex>("ISteamFriends_GetFriendByIndex");
            var name = SteamWorkshop.Api<PersonaName>("ISteamFriends_GetFriendPersonaName");
            var state = SteamWorkshop.Api<PersonaState>("ISteamFriends_GetFriendPersonaState");
            // The same Immediate flag goes to GetFriendByIndex below, so indices 0..count-1
            // address the set that was counted.
            int count = SteamWorkshop.Api<FriendCount>("ISteamFriends_GetFriendCount").Invoke(friends, Immediate);
            for (int index = 0; index < count; ++index) {
                ulong friend = byIndex(friends, index, Immediate);
                // Each record is kind, the 64-bit id as decimal text, the decoded persona name and
                // the raw persona state integer.
                SteamWorkshop.Emit(new Tuple<string, string, string, int>("friend",
                    friend.ToString(), Utf8(name(friends, friend)), state(friends, friend)));
            }
            return 0;
        } catch (Exception failure) {
            // The exception message travels as the record's second item, so reasons such as
            // invalid_request reach the caller as text.
            SteamWorkshop.Emit(new Tuple<string, string>("error", failure.Message));
            return 1;
        } finally {
            if (initialized) SteamWorkshop.Api<SteamWorkshop.VoidCall>("Shutdown").Invoke();
            if (error != IntPtr.Zero) Marshal.FreeHGlobal(error);
        }
    }
}
