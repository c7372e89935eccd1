/*
 * Runs as a command-line helper that loads a Steamworks flat API library from a rooted path,
 * starts it under app id 570 and reports Workshop item data as lines prefixed with CALTETIX_UGC
 * and holding JSON. Main validates the arguments, calls Start, gets the UGC, user and utils
 * interfaces, then reports an item state, queries one item or a batch through QueryItems, or
 * subscribes, downloads and waits for installation. Every native function is looked up by name
 * through Api against the library handle that Start stores. Async results are pumped with
 * RunFrame, then GetNextCallback and FreeLastCallback for each message. Session is checked before
 * each step, and any exception ends in an error line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Mirrors the message returned by GetNextCallback: Id decides how the Size bytes at Data are read,
/// and the Pack 8 sequential layout must match the native struct for PtrToStructure to read it
/// correctly.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct Callback { public int User, Id; public IntPtr Data; public int Size; }

/// <summary>
/// Payload of messages with Id 703; Handle is compared with a call handle from a send or subscribe,
/// and Id and Size are checked before the real result is fetched with GetAPICallResult.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct Completed { public ulong Handle; public int Id; public uint Size; }

/// <summary>
/// Payload of messages with Id 3406; Main accepts one only for app 570 and the item it is
/// downloading, and treats any Result other than 1 as download_failed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct Downloaded { public uint App; public ulong Item; public int Result; }

/// <summary>
/// Result fetched for the subscribe call under Id 1313; Result must be 1 and Item must equal the
/// requested id.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct Subscribed { public int Result; public ulong Item; }

/// <summary>
/// Result fetched for the details query under Id 3401; its marshaled size is the size passed to
/// GetAPICallResult and compared with the completion's Size, so field order and array lengths must
/// stay as declared.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct QueryCompleted {
    public ulong Handle; public int Result; public uint Count, Total; public byte Cached;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] Cursor;
}

/// <summary>
/// Filled by GetQueryUGCResult into the same unmanaged buffer as the query result; the fixed byte
/// arrays make it far larger, which is why QueryItems allocates the larger of the two sizes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
struct ItemDetails {
    public ulong Item; public int Result, FileType;
    public uint Creator, Consumer;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)] public byte[] Title;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8000)] public byte[] Description;
    public ulong Owner;
    public uint Created, Updated, Added;
    public int Visibility;
    public byte Banned, Accepted, TagsTruncated;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1025)] public byte[] Tags;
    public ulong File, Preview;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] FileName;
    public int FileSize, PreviewSize;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] Url;
    public uint VotesUp, VotesDown;
    public float Score;
    public uint Children;
}

static class SteamWorkshop {
    /// <summary>
    /// Upper bound on ids in a query-batch list; Main rejects a list with more parts.
    /// </summary>
    const int MaxQueryItems = 1000;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);
    /// <summary>
    /// Module handle set by Start; every Api lookup resolves against it, so no Api call can succeed
    /// before Start has loaded the library.
    /// </summary>
    internal static IntPtr library;
    /// <summary>
    /// Prefixes the name with SteamAPI_ and wraps the export in a delegate of type T, so
    /// Api&lt;Pipe&gt;("GetHSteamPipe") calls SteamAPI_GetHSteamPipe; a missing export throws
    /// api_unavailable, which Main reports as an error line.
    /// </summary>
    internal static T Api<T>(string name) where T : class {
        IntPtr p = GetProcAddress(library, "SteamAPI_" + name);
        if (p == IntPtr.Zero) throw new Exception("api_unavailable");
        return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
    }
    /// <summary>
    /// Writes one line: the prefix, a space, then the JavaScriptSerializer output, where a Tuple
    /// becomes an object with Item1, Item2 and so on; the flush makes each line visible to the
    /// reader at once.
    /// </summary>
    internal static void Emit(object value) {
        Console.WriteLine("CALTETIX_UGC " + new JavaScriptSerializer().Serialize(value));
        Console.Out.Flush();
    }
    /// <summary>
    /// Set by the input thread in Main when a line or end of input arrives; volatile so the polling
    /// loops see the write, and Session turns it into a cancelled error.
    /// </summary>
    static volatile bool cancelled;
    /// <summary>
    /// All delegates use Cdecl to match the flat API, and self is the interface pointer returned by
    /// the matching accessor in Main.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate IntPtr Interface();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Init(IntPtr error);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate uint AppId(IntPtr self);
    /// <summary>
    /// Bool returns and parameters are marshaled as one byte (I1) rather than the default four-byte
    /// BOOL.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Online(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong Identity(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong Subscribe(IntPtr self, ulong item);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Download(IntPtr self, ulong item, [MarshalAs(UnmanagedType.I1)] bool priority);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool DownloadInfo(IntPtr self, ulong item, out ulong downloaded, out ulong total);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool InstallInfo(IntPtr self, ulong item, out ulong size,
        StringBuilder folder, uint capacity, out uint timestamp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate uint State(IntPtr self, ulong item);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Cache(IntPtr self, ulong query, uint age);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong Query(IntPtr self, [In] ulong[] items, uint count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate ulong SendQuery(IntPtr self, ulong query);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool ReleaseQuery(IntPtr self, ulong query);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Details(IntPtr self, ulong query, uint index, IntPtr details);
    /// <summary>
    /// Copies a finished call's result into result given its size and expected Id; callers treat a
    /// false return or failed set to true as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Result(int pipe, ulong call, IntPtr result, int size, int expected, [MarshalAs(UnmanagedType.I1)] out bool failed);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    delegate bool Next(int pipe, out Callback message);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Dispatch(int pipe);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Pipe();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void VoidCall();

    /// <summary>
    /// Checks in order: the cancel flag, the signed-in account against expected, then the online
    /// state. Because it runs before each native step and at the start of each poll round, a cancel
    /// takes effect within about one poll interval.
    /// </summary>
    internal static void Session(IntPtr user, ulong expected) {
        if (cancelled) throw new Exception("cancelled");
        if (Api<Identity>("ISteamUser_GetSteamID").Invoke(user) != expected) throw new Exception("account_changed");
        if (!Api<Online>("ISteamUser_BLoggedOn").Invoke(user)) throw new Exception("steam_offline");
    }

    /// <summary>
    /// Sends one details query for items, then polls until its completion arrives or timeout ms
    /// pass. Items whose detail Result isn't 1, or that fail the filter, are skipped, so the
    /// returned list can be shorter than items.
    /// </summary>
    static List<object> QueryItems(IntPtr ugc, IntPtr user, ulong expected, ulong[] items, int timeout, int poll) {
        var create = Api<Query>("ISteamUGC_CreateQueryUGCDetailsRequest");
        var cache = Api<Cache>("ISteamUGC_SetAllowCachedResponse");
        var send = Api<SendQuery>("ISteamUGC_SendQueryUGCRequest");
        var release = Api<ReleaseQuery>("ISteamUGC_ReleaseQueryUGCRequest");
        var details = Api<Details>("ISteamUGC_GetQueryUGCResult");
        var state = Api<State>("ISteamUGC_GetItemState");
        var run = Api<Dispatch>("ManualDispatch_RunFrame");
        var free = Api<Dispatch>("ManualDispatch_FreeLastCallback");
        var next = Api<Next>("ManualDispatch_GetNextCallback");
        var get = Api<Result>("ManualDispatch_GetAPICallResult");
        int pipe = Api<Pipe>("GetHSteamPipe").Invoke();
        // ManualDispatch_Init switches callbacks to the polling model that run, next and free use
        // below, and the pipe identifies the queue they read.
        Api<VoidCall>("ManualDispatch_Init").Invoke();
        // ulong.MaxValue stands for no query; create also returns it on failure, and the finally
        // releases only a real handle.
        ulong query = ulong.MaxValue;
        // Each returned item must be one that was requested and may appear only once, otherwise
        // api_protocol_error.
        var wanted = new HashSet<ulong>(items);
        var seen = new HashSet<ulong>();
        var found = new List<object>();
        try {
            Session(user, expected);
            query = create(ugc, items, (uint)items.Length);
            // Cached responses are disallowed with age 0, and a result marked Cached is also
            // rejected below.
            if (query == ulong.MaxValue || !cache(ugc, query, 0)) throw new Exception("query_failed");
            ulong call = send(ugc, query);
            // A zero call handle means the send was not started.
            if (call == 0) throw new Exception("query_failed");
            var timer = Stopwatch.StartNew();
            // The timer starts after sending; each round checks the session, runs a frame, drains
            // every queued message, then sleeps. With timeout 1000 and poll 20 that is about fifty
            // rounds before timeout.
            while (timer.ElapsedMilliseconds < timeout) {
                Session(user, expected);
                run(pipe);
                Callback message;
                while (next(pipe, out message)) {
                    try {
                        // Anything other than a completion notice of the expected size is skipped;
                        // continue still runs the finally, so every fetched message is freed.
                        if (message.Id != 703 || message.Size != Marshal.SizeOf(typeof(Completed))) continue;
                        var completed = (Completed)Marshal.PtrToStructure(message.Data, typeof(Completed));
                        // Completions of other calls are skipped, but once the handle matches, a
                        // wrong Id or size is a protocol error rather than a skip.
                        if (completed.Handle != call) continue;
                        int required = Marshal.SizeOf(typeof(QueryCompleted));
                        if (completed.Id != 3401 || (long)completed.Size != required) throw new Exception("api_protocol_error");
                        // One buffer serves the query result and then each item's details, so it
                        // is sized for the larger struct.
                        IntPtr result = Marshal.AllocHGlobal(Math.Max(required, Marshal.SizeOf(typeof(ItemDetails))));
                        try {
                            bool failed;
                            if (!get(pipe, call, result, required, 3401, out failed) || failed)
                                throw new Exception("query_failed");
                            var queryResult = (QueryCompleted)Marshal.PtrToStructure(result, typeof(QueryCompleted));
                            // The result must belong to this query, have Result 1, report no more
                            // items than were requested, and not come from cache.
                            if (queryResult.Handle != query || queryResult.Result != 1
                                || queryResult.Count > items.Length || queryResult.Cached != 0) throw new Exception("query_failed");
                            for (uint index = 0; index < queryResult.Count; ++index) {
                                // Each details call overwrites the buffer, which is safe because
                                // queryResult was already copied out of it.
                                if (!details(ugc, query, index, result)) continue;
                                var detail = (ItemDetails)Marshal.PtrToStructure(result, typeof(ItemDetails));
                                if (detail.Result != 1) continue;
                                if (!wanted.Contains(detail.Item) || !seen.Add(detail.Item)) throw new Exception("api_protocol_error");
                                // Only items with consumer 570, not banned and file type 0 are
                                // reported, and only when their state bits are at most 63; the
                                // tuple holds "query", the id as a decimal string, the consumer,
                                // false, the bits and Updated.
                                if (detail.Consumer == 570 && detail.Banned == 0 && detail.FileType == 0) {
                                    uint bits = state(ugc, detail.Item);
                                    if (bits <= 63)
                                        found.Add(new Tuple<string, string, uint, bool, uint, uint>("query",
                                            detail.Item.ToString(), detail.Consumer, false, bits, detail.Updated));
                                }
                            }
                            // Checked once more so the list is returned only if the session still
                            // matches after processing.
                            Session(user, expected);
                            // Returning here runs the inner finally to free the buffer, then free
                            // for the message, then the query release.
                            return found;
                        } finally {
                            Marshal.FreeHGlobal(result);
                        }
                    } finally {
                        free(pipe);
                    }
                }
                // Sleeps only after the queue is drained, so several messages in one round are all
                // handled.
                Thread.Sleep(poll);
            }
            throw new Exception("timeout");
        } finally {
            // Runs on success, timeout and every exception once a query handle exists.
            if (query != ulong.MaxValue) release(ugc, query);
        }
    }

    /// <summary>
    /// Requires exactly one reported entry, so an item that is filtered out or missing gives
    /// query_failed; the entry is emitted unwrapped.
    /// </summary>
    static void QueryItem(IntPtr ugc, IntPtr user, ulong expected, ulong item, int timeout, int poll) {
        var found = QueryItems(ugc, user, expected, new[] {item}, timeout, poll);
        if (found.Count != 1) throw new Exception("query_failed");
        Emit(found[0]);
    }

    /// <summary>
    /// Loads the library from its rooted path and starts it as app 570; SteamFriendsBridge starts
    /// it the same way.
    /// </summary>
    internal static void Start(string path, ulong expected, ref IntPtr error) {
        // Set before InitFlat runs so the library starts under app id 570.
        Environment.SetEnvironmentVariable("SteamAppId", "570");
        Environment.SetEnvironmentVariable("SteamGameId", "570");
        library = LoadLibraryEx(path, IntPtr.Zero, 0x1100);
        if (library == IntPtr.Zero) throw new Exception("api_unavailable");
        // The 1024-byte buffer goes to InitFlat for its error text; it is stored through ref
        // before init so Main's finally frees it even when init fails.
        error = Marshal.AllocHGlobal(1024);
        int result = Api<Init>("InitFlat").Invoke(error);
        // Only 0 counts as success; 2 gets its own check, and any other code is api_init_failed.
        if (result != 0 && result != 2) throw new Exception("api_init_failed");
        if (result == 2) {
            // WindowsProcessInfo.SteamElevationDiffers(expected) decides between
            // steam_permission_mismatch and plain api_init_failed.
            if (WindowsProcessInfo.SteamElevationDiffers(expected))
                throw new Exception("steam_permission_mismatch");
            throw new Exception("api_init_failed");
        }
    }

    /// <summary>
    /// Takes six arguments: library path, expected account id, item id or comma list, mode, timeout
    /// and poll. Returns 0 after a mode finishes and 1 after emitting an error line.
    /// </summary>
    public static int Main(string[] args) {
        bool initialized = false;
        IntPtr error = IntPtr.Zero;
        try {
            ulong expected; ulong item = 0;
            // All six arguments are checked before the library is loaded. The item id is parsed
            // for every mode except query-batch, timeout must lie in 1000..1800000 ms, and poll in
            // 20..1000 ms.
            if (args.Length != 6 || !Path.IsPathRooted(args[0])
                || Path.GetFileName(args[0]) != "steam_api64.dll"
                || !ulong.TryParse(args[1], out expected)
                || (args[3] != "query-batch" && (!ulong.TryParse(args[2], out item) || item == 0))
                || (args[3] != "status" && args[3] != "prepare" && args[3] != "query"
                    && args[3] != "query-batch")
                || (!int.TryParse(args[4], out int timeout) || timeout < 1000 || timeout > 1800000
                    || !int.TryParse(args[5], out int poll) || poll < 20 || poll > 1000))
                throw new Exception("invalid_request");
            // Each batch part must parse as a nonzero ulong and be unique; "5,7,5" fails on the
            // third part.
            ulong[] queries = null;
            if (args[3] == "query-batch") {
                var parts = args[2].Split(',');
                if (parts.Length == 0 || parts.Length > MaxQueryItems) throw new Exception("invalid_request");
                queries = new ulong[parts.Length];
                var identifiers = new HashSet<ulong>();
                for (int i = 0; i < parts.Length; ++i) {
                    if (!ulong.TryParse(parts[i], out ulong parsed) || parsed == 0 || !identifiers.Add(parsed))
                        throw new Exception("invalid_request");
                    queries[i] = parsed;
                }
            }
            Start(args[0], expected, ref error);
            // Set only after Start returns, so Shutdown in the finally runs only after a
            // successful init.
            initialized = true;
            IntPtr ugc = Api<Interface>("SteamUGC_v021").Invoke();
            IntPtr user = Api<Interface>("SteamUser_v023").Invoke();
            IntPtr utils = Api<Interface>("SteamUtils_v010").Invoke();
            // Null interface pointers, or an app id other than 570, give api_unavailable.
            if (ugc == IntPtr.Zero || user == IntPtr.Zero || utils == IntPtr.Zero
                || Api<AppId>("ISteamUtils_GetAppID").Invoke(utils) != 570)
                throw new Exception("api_unavailable");
            Session(user, expected);
            var get = Api<State>("ISteamUGC_GetItemState");
            // Status emits the raw state bits and returns without starting the input thread or
            // dispatch.
            if (args[3] == "status") {
                Emit(new Tuple<string, uint>("status", get.Invoke(ugc, item)));
                return 0;
            }
            // A background thread, so a pending ReadLine doesn't keep the process alive after Main
            // returns.
            var commands = new Thread(delegate() { Console.In.ReadLine(); cancelled = true; });
            commands.IsBackground = true;
            commands.Start();
            if (args[3] == "query") {
                QueryItem(ugc, user, expected, item, timeout, poll);
                return 0;
            }
            if (args[3] == "query-batch") {
                Emit(new Tuple<string, List<object>>("query-batch",
                    QueryItems(ugc, user, expected, queries, timeout, poll)));
                return 0;
            }
            // The remaining mode is prepare: subscribe, download, then wait for installation.
            var subscribe = Api<Subscribe>("ISteamUGC_SubscribeItem");
            var download = Api<Download>("ISteamUGC_DownloadItem");
            var info = Api<DownloadInfo>("ISteamUGC_GetItemDownloadInfo");
            var install = Api<InstallInfo>("ISteamUGC_GetItemInstallInfo");
            var run = Api<Dispatch>("ManualDispatch_RunFrame");
            var free = Api<Dispatch>("ManualDispatch_FreeLastCallback");
            var next = Api<Next>("ManualDispatch_GetNextCallback");
            var getResult = Api<Result>("ManualDispatch_GetAPICallResult");
            int pipe = Api<Pipe>("GetHSteamPipe").Invoke();
            Api<VoidCall>("ManualDispatch_Init").Invoke();
            // The timeout covers subscribing, downloading and installing together.
            var timer = Stopwatch.StartNew();
            Session(user, expected);
            ulong subscribeCall = subscribe(ugc, item);
            if (subscribeCall == 0) throw new Exception("subscribe_failed");
            Emit(new Tuple<string>("subscribing"));
            // The flags advance in order: subscribed after a successful subscribe result,
            // downloading after DownloadItem is accepted, downloaded after a matching download
            // message.
            bool subscribed = false, downloading = false, downloaded = false;
            // MaxValue sentinels make the first state and first progress always differ, and
            // lastProgress of -1000 lets the first progress check pass at once.
            uint lastState = uint.MaxValue;
            ulong lastDownloaded = ulong.MaxValue, lastTotal = ulong.MaxValue;
            long lastProgress = -1000;
            while (timer.ElapsedMilliseconds < timeout) {
                Session(user, expected);
                run(pipe);
                Callback message;
                while (next(pipe, out message)) {
                    try {
                        // Same checks as in QueryItems: only the completion for subscribeCall is
                        // fetched, and a wrong Id or size is a protocol error.
                        if (message.Id == 703 && message.Size == Marshal.SizeOf(typeof(Completed))) {
                            var completed = (Completed)Marshal.PtrToStructure(message.Data, typeof(Completed));
                            if (completed.Handle == subscribeCall) {
                                int required = Marshal.SizeOf(typeof(Subscribed));
                                if (completed.Id != 1313 || (long)completed.Size != required)
                                    throw new Exception("api_protocol_error");
                                IntPtr buffer = Marshal.AllocHGlobal(required);
                                try {
                                    bool failed;
                                    if (!getResult(pipe, subscribeCall, buffer, required, 1313, out failed) || failed)
                                        throw new Exception("subscribe_failed");
                                    var subscription = (Subscribed)Marshal.PtrToStructure(buffer, typeof(Subscribed));
                                    if (subscription.Result != 1 || subscription.Item != item)
                                        throw new Exception("subscribe_failed");
                                    subscribed = true;
                                } finally {
                                    Marshal.FreeHGlobal(buffer);
                                }
                            }
                        } else if (message.Id == 3406 && message.Size == Marshal.SizeOf(typeof(Downloaded))) {
                            // A download message that arrives before DownloadItem was called, or
                            // for another app or item, is ignored.
                            var completed = (Downloaded)Marshal.PtrToStructure(message.Data, typeof(Downloaded));
                            if (downloading && completed.App == 570 && completed.Item == item) {
                                if (completed.Result != 1) throw new Exception("download_failed");
                                downloaded = true;
                            }
                        }
                    } finally {
                        free(pipe);
                    }
                }
                // DownloadItem is called once, after the subscription is confirmed, with priority
                // false.
                if (subscribed && !downloading) {
                    Session(user, expected);
                    if (!download(ugc, item, false)) throw new Exception("download_failed");
                    downloading = true;
                    Emit(new Tuple<string>("downloading"));
                }
                // Progress is checked at most every 250 ms and emitted only when total is nonzero,
                // amount doesn't exceed it and either value changed.
                if (downloading && !downloaded && timer.ElapsedMilliseconds - lastProgress >= 250) {
                    lastProgress = timer.ElapsedMilliseconds;
                    if (info(ugc, item, out ulong amount, out ulong total) && total > 0 && amount <= total
                        && (amount != lastDownloaded || total != lastTotal)) {
                        Emit(new Tuple<string, string, string>("downloading",
                            amount.ToString(), total.ToString()));
                        lastDownloaded = amount;
                        lastTotal = total;
                    }
                }
                // The state is emitted on its first read and on every later change.
                uint current = get.Invoke(ugc, item);
                if (current != lastState) {
                    Emit(new Tuple<string, uint>("state", current));
                    lastState = current;
                }
                // Finishing needs the download message plus a state with both bits of 5 set and
                // none of 56; state 5 passes, 13 does not.
                if (downloaded && (current & 5) == 5 && (current & 56u) == 0) {
                    Session(user, expected);
                    var folder = new StringBuilder(4096);
                    // The folder buffer holds up to 4096 characters, and a false return gives
                    // install_unconfirmed.
                    if (!install(ugc, item, out ulong size, folder, (uint)folder.Capacity, out uint stamp))
                        throw new Exception("install_unconfirmed");
                    Emit(new Tuple<string, uint, string, string>("installed", current, size.ToString(), folder.ToString()));
                    return 0;
                }
                Thread.Sleep(poll);
            }
            throw new Exception("timeout");
        } catch (Exception failure) {
            // The exception message becomes the error code, such as invalid_request or timeout.
            Emit(new Tuple<string, string>("error", failure.Message));
            return 1;
        } finally {
            // Shutdown runs only after a successful init, and the error buffer is freed even if
            // Start threw after allocating it.
            if (initialized) Api<VoidCall>("Shutdown").Invoke();
            if (error != IntPtr.Zero) Marshal.FreeHGlobal(error);
        }
    }
}
