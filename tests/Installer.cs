/*
 * Tests installer telemetry end to end and unit by unit. End-to-end tests write a tab-separated
 * script, let Engine.exe replay it into Installer.exe, and then read the per-profile logs under
 * ApplicationData/<profile>/installer-logs. Those logs are the queued items in <attempt>.json, one
 * event per line in <attempt>.jsonl, and installer-handoff.json one level above. Other tests call
 * InstallerTelemetry.Record and InstallerTrace directly to check validation, trimming, operation
 * statuses and path masking. Tests that write logs use separate profile names so their files do
 * not mix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class Installer {
	/// <summary>
	/// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects and object[] for
	/// arrays, which is what the casts below rely on.
	/// </summary>
	static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
	static readonly string Bin = Jobs.Bin;
	static readonly string Stubs = Jobs.Stubs;
	/// <summary>
	/// Fixed update attempt id passed as Engine's fourth argument; the sent test checks that every
	/// event echoes it.
	/// </summary>
	const string Update = "11111111-2222-3333-4444-555555555555";

	static string Logs(string profile) {
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), profile, "installer-logs");
	}

	static object[] Items(string profile, string attempt) {
		// Throws if the queue file is absent, so callers use it only when a file is expected.
		return (object[])((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Logs(profile), attempt + ".json"))))["items"];
	}

	static Dictionary<string, object> Detail(object item) {
		return (Dictionary<string, object>)((Dictionary<string, object>)item)["detail"];
	}

	// Runs the engine stand-in over a script and returns the install attempt id it printed.
	static string Install(string profile, params string[] script) {
		var file = Path.Combine(Bin, profile + ".script");
		File.WriteAllLines(file, script);
		// The arguments are the script, the profile, version 1.2.3 and the update id; a non-zero
		// exit fails the test here.
		var result = Jobs.Run("Engine.exe", file + " " + profile + " 1.2.3 " + Update);
		Assert.Equal(0, result.Item1);
		// Engine prints the generated attempt id as its first line, before the installer writes
		// anything.
		return result.Item2.Split('\n')[0];
	}

	[Fact]
	public void InstallIsRecordedHandedOffAndSent() {
		var log = Path.Combine(Bin, "telemetry.log");
		File.Delete(log);
		using (var server = Jobs.Serve("telemetry.py", string.Join(" ", "8443", Path.Combine(Stubs, "cert.pem"), Path.Combine(Stubs, "key.pem"), log))) {
			// The begin and end lines each yield a heartbeat event, giving five phases; events[3]
			// is the end entry, with its source shown relative to C:\Game.
			var attempt = Install("sent", "phase\topened\tC:\\Game", "phase\tstage-started\tC:\\Game", "begin\tcopy\tC:\\Game\\a.dll\tC:\\Game\\b.dll", "end\tcopy\tC:\\Game\\a.dll\tC:\\Game\\b.dll", "phase\tcompleted");
			server.Kill();
			var events = File.ReadAllLines(Path.Combine(Logs("sent"), attempt + ".jsonl")).Select(line => Detail(Json.DeserializeObject(line))).ToList();
			Assert.Equal(new[] { "opened", "stage-started", "heartbeat", "heartbeat", "completed" }, events.Select(e => (string)e["phase"]));
			Assert.All(events, e => Assert.Equal(Update, e["updateAttemptId"]));
			Assert.Equal("[install]/a.dll", events[3]["file"]);
			Assert.Equal("completed", events[3]["operationStatus"]);
			// The handoff file sits next to installer-logs and names this install attempt.
			var handoff = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Logs("sent"), "..", "installer-handoff.json")));
			Assert.Equal(attempt, handoff["installAttemptId"]);
			// An empty queue means every event was delivered to the server.
			Assert.Empty(Items("sent", attempt));
			// Splitting on the "eventId" key gives one more piece than there are occurrences, so 5
			// means five events reached the server log.
			Assert.Equal(5, File.ReadAllText(log).Split(new[] { "\"eventId\"" }, StringSplitOptions.None).Length - 1);
		}
	}

	[Fact]
	public void EngineExitWithoutTerminalPhaseStaysQueued() {
		// The exit line kills Engine's child after two phases, so "completed" is never written and
		// Installer.exe appends its own failed item as the third.
		var attempt = Install("failed", "phase\topened\tC:\\Game", "phase\tstage-started\tC:\\Game", "exit", "phase\tcompleted");
		var items = Items("failed", attempt);
		Assert.Equal(3, items.Length);
		Assert.Equal("failed", Detail(items[2])["phase"]);
		Assert.Equal("INSTALL_ENGINE_EXITED", Detail(items[2])["code"]);
		// When only "opened" precedes the exit, the appended final phase is cancelled rather than
		// failed.
		Assert.Equal("cancelled", Detail(Items("cancelled", Install("cancelled", "phase\topened\tC:\\Game", "exit")).Last())["phase"]);
		Assert.False(File.Exists(Path.Combine(Logs("failed"), "..", "installer-handoff.json")));
		// Four arguments, one fewer than Engine passes, gives exit code 2; the next call has five
		// but a non-GUID attempt id and also gets 2.
		Assert.Equal(2, Jobs.Run("Installer.exe", "p " + Update + " 1.2.3 0").Item1);
		Assert.Equal(2, Jobs.Run("Installer.exe", "p not-a-guid 1.2.3 0 1").Item1);
	}

	[Fact]
	public void RecordDropsInvalidEventsAndKeepsTheNewest200() {
		var attempt = Guid.NewGuid().ToString("D");
		// Each of these four calls has one bad value: the attempt id, a version part with a
		// leading zero, an unknown phase, or a negative elapsed time. None creates the file.
		InstallerTelemetry.Record("rules", "not-a-guid", "1.2.3", "opened", 0);
		InstallerTelemetry.Record("rules", attempt, "1.02.3", "opened", 0);
		InstallerTelemetry.Record("rules", attempt, "1.2.3", "unknown", 0);
		InstallerTelemetry.Record("rules", attempt, "1.2.3", "opened", -1);
		Assert.False(File.Exists(Path.Combine(Logs("rules"), attempt + ".json")));
		InstallerTelemetry.Record("rules", attempt, "1.2.3", "stage-started", 2000);
		// "failed-page-abort" is split into phase failed and failureSource page-abort;
		// stageElapsedMs is 5000 - 2000 = 3000, and 40 becomes progressPercent.
		InstallerTelemetry.Record("rules", attempt, "1.2.3", "failed-page-abort", 5000, 40);
		var failed = Detail(Items("rules", attempt)[1]);
		Assert.Equal("failed", failed["phase"]);
		Assert.Equal("page-abort", failed["failureSource"]);
		Assert.Equal("INSTALL_ENGINE_FAILED", failed["code"]);
		Assert.Equal(3000, failed["stageElapsedMs"]);
		Assert.Equal(40, failed["progressPercent"]);
		// After 2 + 200 = 202 records only 200 are kept, and the oldest kept has sequence 3, so
		// sequences 1 and 2 were dropped.
		for (int i = 0; i < 200; i++) InstallerTelemetry.Record("rules", attempt, "1.2.3", "heartbeat", 6000 + i);
		var items = Items("rules", attempt);
		Assert.Equal(200, items.Length);
		Assert.Equal(3, Detail(items[0])["sequence"]);
	}

	[Fact]
	public void DetailStatuses() {
		// A non-zero result switches the operation to run-uninstaller, so the uninstaller exit
		// rule is what gets tested.
		Func<string, int, int?, int, int, Dictionary<string, object>> detail = (kind, nsis, initial, result, win) => InstallerTrace.Detail(new InstallerTrace.Entry { Kind = kind, Operation = result != 0 ? "run-uninstaller" : "copy", Source = "/opt/game/a.dll", NsisError = nsis, InitialNsisError = initial, Result = result, WinError = win }, "/opt/game");
		Assert.Equal("running", detail("begin", 0, null, 0, 0)["operationStatus"]);
		Assert.Equal("completed", detail("end", 0, 0, 0, 0)["operationStatus"]);
		var nsis = detail("end", 1, 0, 0, 0);
		Assert.Equal(new object[] { "error", "INSTALL_OPERATION_FAILED", "nsis-operation-failed" }, new[] { nsis["operationStatus"], nsis["code"], nsis["errorReason"] });
		// With no initial NSIS error recorded, a set error cannot be attributed, so no status is
		// given and the code says unconfirmed.
		var unconfirmed = detail("end", 1, null, 0, 0);
		Assert.False(unconfirmed.ContainsKey("operationStatus"));
		Assert.Equal("INSTALL_OPERATION_UNCONFIRMED", unconfirmed["code"]);
		// -2147024891 is reported as its unsigned 32-bit form: 4294967296 - 2147024891 =
		// 2147942405.
		var win = detail("end", 0, 0, 0, -2147024891);
		Assert.Equal(new object[] { 2147942405u, "win32-error" }, new[] { win["win32Error"], win["errorReason"] });
		Assert.Equal("uninstaller-exit-nonzero", detail("end", 0, 0, 3, 0)["errorReason"]);
	}

	[Fact]
	public void FileNameKeepsOnlyKnownRoots() {
		// Null maps to ""; root matching ignores case, trailing separators and slash direction;
		// the sibling C:\Game2 counts as external; a newline in a name becomes a space.
		Assert.Equal("", InstallerTrace.FileName(null, "C:\\Game"));
		Assert.Equal("[install]", InstallerTrace.FileName("c:\\game", "C:\\Game"));
		Assert.Equal("[install]/bin/a.dll", InstallerTrace.FileName("C:/Game/bin/a.dll", "C:\\Game\\"));
		Assert.StartsWith("[external]/", InstallerTrace.FileName("C:\\Game2\\a.dll", "C:\\Game"));
		Assert.Equal("[install]/x y.txt", InstallerTrace.FileName("C:\\Game\\x\ny.txt", "C:\\Game"));
	}
}
