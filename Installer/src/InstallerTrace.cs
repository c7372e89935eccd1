/*
 * Follows an installer engine through a shared-memory ring of trace records and turns them into
 * telemetry. Main checks the arguments and hands off to Watch, which polls the mapped view every
 * 50 ms, reads each new slot with Read, pairs begin and end records per process, and sends phases
 * or heartbeats through SafeRecord, with Detail and FileName shaping each payload. When the trace
 * goes quiet, Watch builds its own heartbeat from the newest in-flight operation and from
 * ObserveWindows, which inspects the engine's windows. Flushing runs on one background thread
 * started by FlushLater, and FinishSending gives the last flush a 60 s budget once the engine has
 * exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class InstallerTrace
{
    delegate bool EnumWindow(IntPtr window, IntPtr context);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="GetTickCount64")] static extern ulong GetTickCount64();
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="EnumWindows")] static extern bool EnumWindows(EnumWindow callback, IntPtr context);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetClassName", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetClassName(IntPtr window, System.Text.StringBuilder value, int count);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="IsWindowEnabled")] static extern bool IsWindowEnabled(IntPtr window);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="GetProp", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern IntPtr GetProp(IntPtr window, string key);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint="SendMessageTimeout")] static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr value, uint flags, uint timeout, out UIntPtr result);
    /// <summary>
    /// Number of ring slots; record n lives in slot n % 256, so the writer reuses a slot once it is
    /// 256 records ahead.
    /// </summary>
    internal const int Capacity = 256;
    /// <summary>
    /// Bytes per record; the last text field starts at 2336 and spans 2048 bytes, ending at 4384.
    /// </summary>
    internal const int Slot = 4384;
    /// <summary>
    /// The single flush thread; FlushLater starts a new one only after this one has finished.
    /// </summary>
    static Thread sender;
    /// <summary>
    /// Bytes before the first slot; Watch reads the writer's latest sequence number as an int at
    /// offset 0.
    /// </summary>
    internal const int Header = 32;
    /// <summary>
    /// Decodes UTF-16 text from a fixed-width field and cuts it at the first NUL, so the unused
    /// tail of the field is dropped.
    /// </summary>
    static string Wide(byte[] bytes, int offset, int count)
    { string value = Encoding.Unicode.GetString(bytes, offset, count); int end = value.IndexOf('\0'); if (end >= 0) value = value.Substring(0, end); return value; }
    /// <summary>
    /// Fields sit at fixed byte offsets: four ints and a long up to byte 28, then UTF-16 text of
    /// 64, 64, 1024 and 1024 characters. Example: sequence 257 maps to slot 1, at offset 32 + 4384
    /// = 4416.
    /// </summary>
    internal static Entry Read(MemoryMappedViewAccessor view, int sequence)
    {
        long offset = Header+(long)(sequence % Capacity)*Slot; if (view.ReadInt32(offset)!=sequence) return null;
        // The sequence is checked before and after the copy, so a slot the writer is still
        // filling, or has already reused, comes back null instead of mixing two records.
        byte[] slot = new byte[Slot]; view.ReadArray(offset, slot, 0, slot.Length); if (view.ReadInt32(offset)!=sequence||BitConverter.ToInt32(slot,0)!=sequence) return null;
        return new Entry{Sequence=sequence,Pid=BitConverter.ToInt32(slot,4),Tick=BitConverter.ToInt64(slot,8),NsisError=BitConverter.ToInt32(slot,16),Result=BitConverter.ToInt32(slot,20),WinError=BitConverter.ToInt32(slot,24),Kind=Wide(slot,32,128),Operation=Wide(slot,160,128),Source=Wide(slot,288,2048),Target=Wide(slot,2336,2048)};
    }
    /// <summary>
    /// Replaces a known root with a tag, so a path is reported relative to it; a path under no root
    /// keeps only its file name. Roots are tried in the order install, temp, then the updater
    /// folder under local application data, and the first match wins. Example: with install C:\App,
    /// C:/App/bin/a.dll becomes [install]/bin/a.dll and D:\x\b.txt becomes [external]/b.txt.
    /// </summary>
    internal static string FileName(string value, string install)
    {
        if (string.IsNullOrEmpty(value)) return "";
        value = value.Replace('/', '\\');
        string[][] roots = {new[]{install,"[install]"},new[]{Path.GetTempPath(),"[temp]"},new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"caltetix-platform-updater"),"[updater]"}};
        foreach (string[] root in roots)
        {
            if (string.IsNullOrEmpty(root[0])) continue;
            // The trailing backslash is trimmed so a root given as C:\App\ still matches, and the
            // appended backslash keeps C:\Apple from matching C:\App.
            string prefix = root[0].TrimEnd('\\');
            if (string.Equals(value, prefix, StringComparison.OrdinalIgnoreCase)) return root[1];
            if (value.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase)) return Clip(root[1] + "/" + value.Substring(prefix.Length + 1).Replace('\\', '/'), 240);
        }
        return Clip("[external]/" + Path.GetFileName(value), 240);
    }
    /// <summary>
    /// Line breaks and NULs become spaces before the value is cut to length, so each value stays on
    /// one line.
    /// </summary>
    static string Clip(string value, int length)
    {
        value = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\0', ' ');
        return value.Length <= length ? value : value.Substring(0, length);
    }
    /// <summary>
    /// One decoded trace record; Watch fills InitialNsisError only when an end record is matched to
    /// its begin, and leaves it null otherwise.
    /// </summary>
    internal sealed class Entry
    {
        internal int Sequence;
        internal int Pid;
        internal int NsisError;
        internal int? InitialNsisError;
        internal int Result;
        internal int WinError;
        internal long Tick;
        internal string Kind;
        internal string Operation;
        internal string Source;
        internal string Target;
    }
    /// <summary>
    /// Builds the heartbeat payload for one record; only end records can come out as error or
    /// unconfirmed. A nonzero NSIS error on an end counts as a failure only if the matched begin
    /// had 0. If the begin already had an error, or no begin was matched (null also differs from
    /// 0), the result is unconfirmed and operationStatus is dropped. Example: NsisError 1 with
    /// InitialNsisError 0 gives status error, code INSTALL_OPERATION_FAILED and reason
    /// nsis-operation-failed.
    /// </summary>
    internal static Dictionary<string, object> Detail(Entry entry, string install)
    {
        string status = entry.Kind == "end" ? "completed" : entry.Kind == "retry" ? "retry" : "running";
        // A nonzero Windows error on any record, or a nonzero result from run-uninstaller, counts
        // as failure and suppresses the unconfirmed case.
        bool uninstallerFailed = entry.WinError != 0 || (entry.Operation == "run-uninstaller" && entry.Result != 0);
        bool lost = entry.Kind == "end" && entry.NsisError != 0 && entry.InitialNsisError != 0 && !uninstallerFailed;
        bool failed = entry.Kind == "end" && (uninstallerFailed || (entry.NsisError != 0 && entry.InitialNsisError == 0));
        if (failed) status = "error";
        Dictionary<string, object> result = new Dictionary<string, object>{{"operation",entry.Operation},{"operationStatus",status},{"processId",entry.Pid},{"file",FileName(entry.Source,install)},{"destination",FileName(entry.Target,install)},{"resultCode",entry.Result}};
        if (lost) { result.Remove("operationStatus"); result["code"]="INSTALL_OPERATION_UNCONFIRMED"; }
        if (failed) result["code"]="INSTALL_OPERATION_FAILED";
        // The Windows error is reported as unsigned, so negative codes keep their bit pattern; the
        // reasons are tested in this order, so a Windows error wins over an NSIS error.
        if (failed && entry.WinError != 0) { result["win32Error"]=(uint)entry.WinError; result["errorReason"]="win32-error"; }
        else if (failed && entry.NsisError != 0) result["errorReason"]="nsis-operation-failed";
        else if (failed) result["errorReason"]="uninstaller-exit-nonzero";
        return result;
    }
    /// <summary>
    /// Starts at most one background flush at a time; errors from the flush are swallowed, and the
    /// thread does not keep the process alive.
    /// </summary>
    static void FlushLater(string profile)
    {
        if (sender != null && sender.IsAlive) return;
        sender = new Thread(delegate(){ try { InstallerTelemetry.Flush(profile); } catch { } }) { IsBackground = true };
        sender.Start();
    }
    /// <summary>
    /// Waits up to 60 s for a running flush, then starts a final flush in the time left; if the
    /// earlier flush is still running at 60 s, no final flush is made. Math.Max keeps the second
    /// wait at zero or above, because Join rejects negative timeouts other than infinite.
    /// </summary>
    static void FinishSending(string profile)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        if (sender != null && !sender.Join(60000)) return;
        FlushLater(profile);
        sender.Join(Math.Max(0, 60000 - (int)stopwatch.ElapsedMilliseconds));
    }
    /// <summary>
    /// Scans top-level windows, stopping after 4096, and reports only on windows of the watched
    /// processes whose class name matches the compared one. Keys from a later matching window
    /// overwrite those from an earlier one.
    /// </summary>
    static Dictionary<string, object> ObserveWindows(HashSet<int> processes)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        int visited = 0;
        EnumWindows(delegate(IntPtr window, IntPtr unused)
        {
            if (++visited > 4096) return false;
            uint process; GetWindowThreadProcessId(window,out process);
            if (!processes.Contains((int)process)) return true;
            StringBuilder className = new StringBuilder(64); GetClassName(window,className,className.Capacity);
            if (className.ToString() != "#32770") return true;
            // The window property holds the handle of a progress control; each query times out
            // after 100 ms, so a window that does not answer costs at most that much per query.
            IntPtr progress = GetProp(window,"CALTETIX_PROGRESS"); UIntPtr low,high,position;
            if (progress != IntPtr.Zero && SendMessageTimeout(progress,0x0407,new IntPtr(1),IntPtr.Zero,2,100,out low) != IntPtr.Zero && SendMessageTimeout(progress,0x0407,IntPtr.Zero,IntPtr.Zero,2,100,out high) != IntPtr.Zero && SendMessageTimeout(progress,0x0408,IntPtr.Zero,IntPtr.Zero,2,100,out position) != IntPtr.Zero)
            {
                // Replies are read as signed 32-bit values. Example: a range of 0 to 200 with
                // position 50 gives (50 - 0) * 100 / 200 = 25 percent; an empty or inverted range,
                // or a position outside it, reports nothing.
                long minimum = (int)low.ToUInt64(); long maximum = (int)high.ToUInt64(); long location = (int)position.ToUInt64();
                if (maximum > minimum && location >= minimum && location <= maximum) result["progressPercent"] = (int)(((location-minimum)*100)/(maximum-minimum));
            }
            if (!IsWindowEnabled(window)) result["engineWindowDisabled"] = true;
            // A matching window that lacks the stage property is reported as an open dialog.
            if (GetProp(window,"CALTETIX_STAGE")==IntPtr.Zero) result["dialogPresent"] = true;
            return true;
        }, IntPtr.Zero);
        return result;
    }
    /// <summary>
    /// Expects profile, attempt GUID, version, start tick, engine process id and an optional
    /// update-attempt GUID; any malformed argument returns 2 before anything is opened.
    /// </summary>
    static int Main(string[] args)
    {
        Guid value; long started; int enginePid;
        if (args.Length < 5 || args.Length > 6 || !Guid.TryParse(args[1],out value) || !long.TryParse(args[3],out started) || started < 0 || !int.TryParse(args[4],out enginePid) || enginePid <= 0 || (args.Length == 6 && !Guid.TryParse(args[5],out value))) return 2;
        if (args.Length == 6) InstallerTelemetry.UpdateAttemptId = args[5];
        Watch(args[0],args[1],args[2],started,enginePid);
        return 0;
    }
    /// <summary>
    /// Runs until the engine has been gone for 1 s, then reports an exit that came without a
    /// terminal phase and waits for the last flush. started must use the same tick base as
    /// GetTickCount64, because it is subtracted both from that clock and from record ticks.
    /// </summary>
    internal static void Watch(string profile, string attempt, string version, long started, int enginePid)
    {
        Guid value; if (!Guid.TryParse(attempt,out value) || started < 0 || enginePid <= 0) return;
        // The whole ring is mapped read-only: 32 + 256 * 4384 = 1,122,336 bytes.
        using (Process engine=Process.GetProcessById(enginePid)) using (var shared=MemoryMappedFile.OpenExisting("Local\\CALTETIXInstallerTrace-"+attempt,MemoryMappedFileRights.Read)) using (var view=shared.CreateViewAccessor(0,Header+(long)Capacity*Slot,MemoryMappedFileAccess.Read))
        {
            // The handle is read only to learn later whether the exit code can be queried; if
            // reading it fails, it stays zero.
            IntPtr engineHandle=IntPtr.Zero; try { engineHandle=engine.Handle; } catch { }
            // sequence is the last record consumed; lastProgress moves forward on every record and
            // on every change in the observed percent.
            int sequence=0; long heartbeat=(long)GetTickCount64(),flush=heartbeat,lastProgress=heartbeat,exitSeen=0,unreadableSince=0; string install=""; bool completed=false,terminal=false,staged=false; Entry active=null; int previousProgress=-1;
            HashSet<int> processes=new HashSet<int>{enginePid}; Dictionary<int,List<Entry>> activeNativeOperations=new Dictionary<int,List<Entry>>();
            // The flush period is 30 to 35 s, with random jitter.
            int interval=30000+new Random().Next(5000);
            while(true)
            {
                long now=(long)GetTickCount64(); int next=view.ReadInt32(0);
                // The writer is more than a full ring ahead, so the oldest records have been
                // overwritten. Example: sequence 10 and next 300 give 34 lost, resume after 44,
                // and then read 45 to 300. Open begins are cleared because their ends may be among
                // the lost records.
                if(next-sequence>Capacity)
                {
                    int lost=next-sequence-Capacity;
                    sequence=next-Capacity;
                    activeNativeOperations.Clear();
                    unreadableSince=0;
                    SafeRecord(profile,attempt,version,"heartbeat",Math.Max(0,now-started),new Dictionary<string,object>{{"code","INSTALL_TRACE_OVERRUN"},{"lostEvents",lost}});
                }
                while(sequence<next)
                {
                    Entry entry=Read(view,sequence+1);
                    // A null slot is retried on later polls; after 1 s it is skipped and reported
                    // as one lost record.
                    if(entry==null)
                    {
                        if(unreadableSince==0)unreadableSince=now;
                        if(now-unreadableSince>=1000)
                        {
                            sequence++;
                            unreadableSince=0;
                            activeNativeOperations.Clear();
                            SafeRecord(profile,attempt,version,"heartbeat",Math.Max(0,now-started),new Dictionary<string,object>{{"code","INSTALL_TRACE_INCOMPLETE"},{"lostEvents",1}});
                            continue;
                        }
                        break;
                    }
                    unreadableSince=0;
                    // Only the first 64 distinct process ids join the set used for the window
                    // scan.
                    sequence++; active=entry; heartbeat=now; lastProgress=now; if(processes.Count<64)processes.Add(entry.Pid);
                    // FileName takes the install root from these records' Source; records read
                    // before one arrives use an empty install root, so their paths fall through to
                    // the other roots.
                    if(entry.Operation == "opened" || entry.Operation == "stage-started") install = entry.Source;
                    // Begins are stacked per process, for at most 64 processes and 32 begins each;
                    // when a stack is full, its oldest begin is dropped.
                    if(entry.Kind=="begin" && (activeNativeOperations.ContainsKey(entry.Pid)||activeNativeOperations.Count<64))
                    {
                        List<Entry> operations;
                        if(!activeNativeOperations.TryGetValue(entry.Pid,out operations))
                        {
                            operations=new List<Entry>();
                            activeNativeOperations[entry.Pid]=operations;
                        }
                        if(operations.Count==32)operations.RemoveAt(0);
                        operations.Add(entry);
                    }
                    else if(entry.Kind=="end")
                    {
                        List<Entry> operations;
                        if(activeNativeOperations.TryGetValue(entry.Pid,out operations))
                        {
                            // Searches from the newest begin with the same operation, source and
                            // target, takes its NSIS error as the starting value, and discards it
                            // along with any newer unmatched begins.
                            for(int i=operations.Count-1;i>=0;i--)
                            {
                                if(operations[i].Operation==entry.Operation && operations[i].Source==entry.Source && operations[i].Target==entry.Target)
                                {
                                    entry.InitialNsisError=operations[i].NsisError;
                                    operations.RemoveRange(i,operations.Count-i);
                                    break;
                                }
                            }
                            if(operations.Count==0)activeNativeOperations.Remove(entry.Pid);
                        }
                    }
                    if(entry.Kind=="phase")
                    {
                        if(entry.Operation=="stage-started")staged=true;
                        if(entry.Operation=="completed")
                        {
                            // A repeated completed phase is skipped; sequence has already
                            // advanced, so it is not read again.
                            if(completed)continue;
                            completed=true;
                        }
                        // StartsWith makes every operation that begins with failed a terminal one.
                        if(entry.Operation=="completed"||entry.Operation=="cancelled"||entry.Operation.StartsWith("failed"))terminal=true;
                        SafeRecord(profile,attempt,version,entry.Operation,Math.Max(0,entry.Tick-started),null);
                    }
                    else SafeRecord(profile,attempt,version,"heartbeat",Math.Max(0,entry.Tick-started),Detail(entry,install));
                }
                // After 30 s without a record, once staging has started and before any terminal
                // phase, a synthetic heartbeat is sent.
                if(now-heartbeat>=30000&&staged&&!terminal)
                {
                    Entry current=null;
                    foreach(List<Entry> operations in activeNativeOperations.Values)
                    {
                        // Takes the most recent in-flight begin by tick across all processes; when
                        // none is open, the last record read is used instead.
                        Entry latest=operations[operations.Count-1];
                        if(current==null||latest.Tick>current.Tick)current=latest;
                    }
                    Dictionary<string,object> values=current!=null?Detail(current,install):(active!=null?Detail(active,install):new Dictionary<string,object>());
                    Dictionary<string,object> observed=ObserveWindows(processes);
                    object progress; if(observed.TryGetValue("progressPercent",out progress)&&(int)progress!=previousProgress){previousProgress=(int)progress;lastProgress=now;}
                    // Progress counts as unchanged after 30 s with neither a new record nor a new
                    // percent.
                    values["code"]=now-lastProgress>=30000?"INSTALL_PROGRESS_UNCHANGED":"INSTALL_HEARTBEAT";
                    values["idleMs"]=Math.Max(0,now-lastProgress);
                    if(current!=null)values["operationElapsedMs"]=Math.Max(0,now-current.Tick);
                    // Window observations overwrite keys of the same name from Detail.
                    foreach(KeyValuePair<string,object> item in observed)values[item.Key]=item.Value;
                    SafeRecord(profile,attempt,version,"heartbeat",Math.Max(0,now-started),values);
                    heartbeat=now;
                }
                if(now-flush>=interval){FlushLater(profile);flush=now;}
                // Polling continues for 1 s after the engine exits, so records written just before
                // the exit are still read.
                if(engine.HasExited){if(exitSeen==0)exitSeen=now;if(now-exitSeen>=1000)break;}
                Thread.Sleep(50);
            }
            // No terminal phase was seen: before staging this is reported as cancelled, and after
            // it as failed.
            if(!terminal)
            {
                Dictionary<string,object> values=new Dictionary<string,object>{{"code","INSTALL_ENGINE_EXITED"},{"operation",active==null?"unknown":active.Operation},{"file",active==null?"":FileName(active.Source,install)}};
                try{if(engineHandle!=IntPtr.Zero)values["engineExitCode"]=engine.ExitCode;}catch{}
                SafeRecord(profile,attempt,version,staged?"failed":"cancelled",Math.Max(0L,(long)GetTickCount64()-started),values);
            }
            FinishSending(profile);
        }
    }
    /// <summary>
    /// Telemetry errors are swallowed so that recording never stops the watch loop.
    /// </summary>
    static void SafeRecord(string profile,string attempt,string version,string phase,long elapsed,Dictionary<string,object> detail)
    {
        try{InstallerTelemetry.Record(profile,attempt,version,phase,elapsed,-1,detail);}catch{}
    }
}
