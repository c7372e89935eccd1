/*
 * Keeps a per-install-attempt event queue on disk and uploads it to an HTTPS endpoint. Record
 * checks a phase event, then under a named mutex appends it to a JSON state file named by the
 * attempt GUID, copies it into a rotating JSONL log, writes a handoff file on completion and
 * prunes old files. Flush takes a separate sender mutex without waiting and calls Send. Send reads
 * each queue, gets a bearer token, posts batches and removes accepted events under the same queue
 * mutex Record uses, so their read-modify-write cycles never interleave. UpdateAttemptId is
 * process-wide state copied into queue files that lack one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
internal static class InstallerTelemetry {
 /// <summary>
 /// The 1048576 limit matches the 1 MiB cap that Read and pruning apply to queue files.
 /// </summary>
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=1048576};
 static string Root(string p){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),p,"installer-logs");}
 internal static string UpdateAttemptId;
 /// <summary>
 /// An oversized file throws IOException: Record lets it propagate, while Send's outer catch ends
 /// the whole pass.
 /// </summary>
 static Dictionary<string,object> Read(string f){if(new FileInfo(f).Length>1048576)throw new IOException("Queue limit");return (Dictionary<string,object>)Json.DeserializeObject(File.ReadAllText(f));}
 /// <summary>
 /// Content goes to a ".tmp" sibling first and then replaces or becomes the target, so the target
 /// never holds a half-written text; output has no BOM.
 /// </summary>
 static void Atomic(string f,string t){string tmp=f+".tmp";File.WriteAllText(tmp,t,new UTF8Encoding(false));if(File.Exists(f))File.Replace(tmp,f,null);else File.Move(tmp,f);}
 /// <summary>
 /// The first call creates and stores a GUID; an existing file over 80 bytes or not holding a GUID
 /// throws instead of being replaced.
 /// </summary>
 static string ProfileId(string r){string p=Path.Combine(r,"profile-id");Guid g;if(File.Exists(p)){if(new FileInfo(p).Length>80||!Guid.TryParse(File.ReadAllText(p).Trim(),out g))throw new IOException("Invalid installer profile ID");}else{g=Guid.NewGuid();Atomic(p,g.ToString("D"));}return g.ToString("D");}
 internal static void Record(string profile,string attempt,string version,string phase,long elapsed,int progress=-1,Dictionary<string,object> diagnostics=null){
  string failureSource=null;
  // Aliases collapse to "failed" and keep their source, e.g. "failed-page-abort" becomes phase
  // "failed" with failureSource "page-abort".
  if(phase=="failed-page-abort"){failureSource="page-abort";phase="failed";}
  else if(phase=="failed-install-callback"){failureSource="install-failed-callback";phase="failed";}
  Guid g;
  // Version must be three numeric parts without leading zeros: "1.2.3" passes, while "1.02.3" and
  // "1.2" return without recording.
  if(!Guid.TryParse(attempt,out g)||elapsed<0||!Regex.IsMatch(version,@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$"))return;
  if(Array.IndexOf(new[]{"opened","install-clicked","stage-started","stage-completed","heartbeat","failed","cancelled","completed"},phase)<0)return;
  string root=Root(profile);Directory.CreateDirectory(root);
  // Send uses the same mutex name. An abandoned mutex counts as acquired; after one second without
  // the lock the event is dropped.
  using(var mu=new Mutex(false,@"Local\CALTETIXInstallerTelemetry")){bool owned=false;try{try{owned=mu.WaitOne(1000);}
   catch(AbandonedMutexException){owned=true;}if(!owned)return;
   string file=Path.Combine(root,g.ToString("D")+".json");
   var state=File.Exists(file)?Read(file):new Dictionary<string,object>();
   if(!state.ContainsKey("updateAttemptId") && !String.IsNullOrEmpty(UpdateAttemptId))state["updateAttemptId"]=UpdateAttemptId;
   // Sequence counts every event recorded for the attempt, so it keeps rising after trimming or
   // upload removes items.
   int seq=state.ContainsKey("sequence")?Convert.ToInt32(state["sequence"]):0;
   var items=new List<object>();
   // JavaScriptSerializer returns JSON arrays as object[], hence the cast.
   if(state.ContainsKey("items"))items.AddRange((object[])state["items"]);
   var detail=new Dictionary<string,object>{{"schema",1},{"installAttemptId",g.ToString("D")},{"targetVersion",version},{"sequence",seq+1},{"elapsedMs",elapsed},{"phase",phase}};
   detail["installerProfileId"]=ProfileId(root);
   Guid ua;
   if(state.ContainsKey("updateAttemptId")&&Guid.TryParse(Convert.ToString(state["updateAttemptId"]),out ua)&&ua!=Guid.Empty)detail["updateAttemptId"]=ua.ToString("D");
   // Only the first stage-started sets the start; later ones keep the original.
   if(phase=="stage-started"&&!state.ContainsKey("stageStartedMs"))state["stageStartedMs"]=elapsed;
   if(phase=="heartbeat"||phase.StartsWith("stage-")||phase=="failed"||phase=="cancelled"){
    // Example: start 2000 and elapsed 9500 give stageElapsedMs 7500; a start later than elapsed is
    // omitted.
    if(state.ContainsKey("stageStartedMs")){detail["stage"]="install";long start=Convert.ToInt64(state["stageStartedMs"]);if(start>=0&&start<=elapsed)detail["stageElapsedMs"]=elapsed-start;}
    else if(phase=="heartbeat"||phase.StartsWith("stage-"))detail["stage"]="install";
   }
   // The default progress of -1 means none; progress is attached only when a stage is set.
   if(detail.ContainsKey("stage")&&progress>=0&&progress<=100)detail["progressPercent"]=progress;
   if(phase=="failed"){detail["code"]="INSTALL_ENGINE_FAILED";if(failureSource!=null)detail["failureSource"]=failureSource;}
   // Diagnostic keys overwrite computed fields of the same name.
   if(diagnostics!=null)foreach(var item in diagnostics)detail[item.Key]=item.Value;
   var e=new{eventId=Guid.NewGuid().ToString("D"),observedAtUtc=DateTime.UtcNow.ToString("o"),severity=phase=="failed"||(diagnostics!=null&&diagnostics.ContainsKey("errorReason"))?"error":"info",eventName="installer.flow",detail=detail};
   // Only the newest 200 events are kept in the queue.
   items.Add(e);while(items.Count>200)items.RemoveAt(0);
   state["sequence"]=seq+1;state["items"]=items;
   Atomic(file,Json.Serialize(state));
   string jsonLog=Path.ChangeExtension(file,"jsonl");
   // At 512 KiB, x.jsonl becomes x.previous.jsonl, replacing the older one. Log errors are
   // swallowed because the queue file is already saved.
   try{if(File.Exists(jsonLog)&&new FileInfo(jsonLog).Length>=524288){string prev=Path.ChangeExtension(file,"previous.jsonl");if(File.Exists(prev))File.Delete(prev);File.Move(jsonLog,prev);}
    File.AppendAllText(jsonLog,Json.Serialize(e)+"\n",new UTF8Encoding(false));}
   catch(IOException){}catch(UnauthorizedAccessException){}
   // The handoff goes to root's parent, outside the pruned folder.
   if(phase=="completed"){detail["phase"]="completed";Atomic(Path.Combine(Path.GetDirectoryName(root),"installer-handoff.json"),Json.Serialize(detail));}
   var files=new DirectoryInfo(root).GetFiles("*.json");Array.Sort(files,delegate(FileInfo a,FileInfo b){return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);});
   // Walks newest to oldest, deleting files beyond the 32 newest, once the running size exceeds 1
   // MiB, or older than seven days.
   long total=0;for(int i=files.Length-1;i>=0;i--){total+=files[i].Length;if(i<files.Length-32||total>1048576||files[i].LastWriteTimeUtc<DateTime.UtcNow.AddDays(-7))files[i].Delete();}
   var logs=new DirectoryInfo(root).GetFiles("*.jsonl");Array.Sort(logs,delegate(FileInfo a,FileInfo b){return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);});
   // The same rules apply to logs with an 8 MiB budget, counting .jsonl and .previous.jsonl files
   // together.
   long logBytes=0;for(int i=logs.Length-1;i>=0;i--){logBytes+=logs[i].Length;if(i<logs.Length-32||logBytes>8388608||logs[i].LastWriteTimeUtc<DateTime.UtcNow.AddDays(-7))logs[i].Delete();}
  }finally{if(owned)mu.ReleaseMutex();}}
 }
 /// <summary>
 /// Redirects are off and timeouts are 10 s; GetResponse throws WebException on error statuses.
 /// </summary>
 static Dictionary<string,object> Post(string url,object body,string token){
  var r=(HttpWebRequest)WebRequest.Create(url);r.Method="POST";r.ContentType="application/json";r.Timeout=10000;r.ReadWriteTimeout=10000;r.AllowAutoRedirect=false;
  if(token!=null)r.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
  var b=Encoding.UTF8.GetBytes(Json.Serialize(body));r.ContentLength=b.Length;using(var s=r.GetRequestStream())s.Write(b,0,b.Length);
  using(var w=r.GetResponse())using(var reader=new StreamReader(w.GetResponseStream()))return (Dictionary<string,object>)Json.DeserializeObject(reader.ReadToEnd());
 }
 /// <summary>
 /// WaitOne(0) makes a concurrent Flush return at once instead of queueing.
 /// </summary>
 internal static void Flush(string profile){using(var mu=new Mutex(false,@"Local\CALTETIXInstallerTelemetrySender")){bool owned=false;try{try{owned=mu.WaitOne(0);}
  catch(AbandonedMutexException){owned=true;}if(!owned)return;Send(profile);}finally{if(owned)mu.ReleaseMutex();}}}
 /// <summary>
 /// Paths are appended by plain concatenation, so the resource text needs a trailing '/' for them
 /// to form separate segments.
 /// </summary>
 static void Send(string profile){string endpoint;using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Installer.operations"))using(var r=new StreamReader(s))endpoint=r.ReadToEnd().Trim();
  Uri uri;if(!Uri.TryCreate(endpoint,UriKind.Absolute,out uri)||uri.Scheme!="https")return;
  // This sets TLS 1.2 for the whole process.
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  string root=Root(profile);if(!Directory.Exists(root))return;Stopwatch sw=Stopwatch.StartNew();
  // A 60 s budget covers the whole pass and is checked before each network call; any exception
  // breaks out of the file loop.
  foreach(string file in Directory.GetFiles(root,"*.json")){try{if(sw.ElapsedMilliseconds>=60000)break;var info=new FileInfo(file);
   // Oversized or stale files are skipped here and left for Record's pruning.
   if(info.Length>1048576||info.LastWriteTimeUtc<DateTime.UtcNow.AddDays(-7))continue;string token=null;
   while(sw.ElapsedMilliseconds<60000){
    object[] items;
    using(var mu=new Mutex(false,@"Local\CALTETIXInstallerTelemetry")){
     bool owned=false;try{try{owned=mu.WaitOne(1000);}
      catch(AbandonedMutexException){owned=true;}
      if(!owned)return;
      // The lock covers only the read, so Record is not blocked during network calls.
      var state=Read(file);items=(object[])state["items"];
     }finally{if(owned)mu.ReleaseMutex();}}
    if(items.Length==0)break;
    var detail=(Dictionary<string,object>)((Dictionary<string,object>)items[0])["detail"];
    // One token per file, requested with the first event's attempt ID and version.
    if(token==null){if(sw.ElapsedMilliseconds>=60000)return;var ticket=Post(endpoint+"installer/ticket",new{installAttemptId=detail["installAttemptId"],targetVersion=detail["targetVersion"]},null);token=(string)ticket["token"];}
    // Caps a batch at 50 events and 60000 bytes; 12 covers the wrapper and +1 each separator.
    // Items of 20000 bytes give 20013, 40014, then 60015, so two fit; an oversized first item ends
    // Send.
    var batch=new List<object>();int bytes=12;foreach(var item in items){int itemSize=Encoding.UTF8.GetByteCount(Json.Serialize(item))+1;if(batch.Count==50||bytes+itemSize>60000)break;batch.Add(item);bytes+=itemSize;}if(batch.Count==0)return;
    // Only accepted IDs that match an eventId in this batch count.
    if(sw.ElapsedMilliseconds>=60000)return;var response=Post(endpoint+"installer/logs",new{events=batch},token);var accepted=new HashSet<string>();foreach(object id in (object[])response["accepted"])foreach(Dictionary<string,object> item in batch)if((string)item["eventId"]==id as string)accepted.Add((string)id);
    // With nothing accepted, the loop moves on to the next file.
    if(accepted.Count==0)break;
    using(var mu=new Mutex(false,@"Local\CALTETIXInstallerTelemetry")){
     bool owned=false;try{try{owned=mu.WaitOne(1000);}
      catch(AbandonedMutexException){owned=true;}
      if(!owned)return;
      // Re-reading under the lock keeps events Record appended during the upload; only accepted
      // IDs are removed.
      var state=Read(file);var remaining=new List<object>();foreach(Dictionary<string,object> o in (object[])state["items"])if(!accepted.Contains((string)o["eventId"]))remaining.Add(o);state["items"]=remaining;Atomic(file,Json.Serialize(state));
     }finally{if(owned)mu.ReleaseMutex();}}
   }
  }catch{break;}}
 }
}
