/*
 * Runs the built programs under mono and starts the python servers kept beside Stubs, then tests
 * CaltetixHelper's modes through exit codes and printed output. The pattern is 2 for malformed
 * arguments, 1 for failures at run time and 0 for success, with workshop and friends results as
 * CALTETIX_UGC JSON lines. Steam builds a fresh data folder for each call and points
 * CALTETIX_STEAM_DATA at it. The workshop and friends tests use that variable together with the
 * steam_api64.dll found in Stubs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

public class Jobs {
	internal static readonly string Bin = Path.GetDirectoryName(typeof(Jobs).Assembly.Location);
	/// <summary>
	/// Resolved from the test binaries folder as ../stubs/bin.
	/// </summary>
	internal static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "stubs", "bin"));

	internal static Tuple<int, string> Run(string exe, string arguments, string input = "", Dictionary<string, string> env = null) {
		var start = new ProcessStartInfo("mono", Path.Combine(Bin, exe) + " " + arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		if (env != null) foreach (var pair in env) start.EnvironmentVariables[pair.Key] = pair.Value;
		using (var process = Process.Start(start)) {
			// A null input keeps standard input open until the program ends: closing it cancels a workshop prepare, query or query-batch.
			if (input != null) {
				process.StandardInput.Write(input);
				process.StandardInput.Close();
			}
			// Standard output is read to the end before standard error, so the combined text holds
			// all stdout first and is never interleaved.
			var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			process.WaitForExit();
			return Tuple.Create(process.ExitCode, output);
		}
	}

	internal static Process Serve(string script, string arguments) {
		var server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Stubs, "..", script) + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
		// Blocks until the server prints its first line and asserts it is "listening", so callers
		// only connect once the port is open.
		Assert.Equal("listening", server.StandardOutput.ReadLine());
		return server;
	}

	[Fact]
	public void ModesAndVersionProcess() {
		Assert.Equal(2, Run("CaltetixHelper.exe", "").Item1);
		Assert.Contains("INVALID_HELPER_MODE", Run("CaltetixHelper.exe", "nothing").Item2);
		using (var dota = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "dota2.exe"), "30") { UseShellExecute = false })) {
			var result = Run("CaltetixHelper.exe", "dota-version-process " + dota.Id);
			dota.Kill();
			Assert.Equal(0, result.Item1);
			var lines = result.Item2.Split('\n');
			Assert.True(Math.Abs((DateTime.Parse(lines[0]).ToUniversalTime() - DateTime.UtcNow).TotalSeconds) < 20);
			Assert.Equal(Path.Combine(Stubs, "dota2.exe"), lines[1]);
		}
		// The test runner's own pid is a valid number but not the expected process, so the helper
		// exits 1 instead of 2.
		Assert.Equal(1, Run("CaltetixHelper.exe", "dota-version-process " + Process.GetCurrentProcess().Id).Item1);
		Assert.Equal(2, Run("CaltetixHelper.exe", "dota-version-process x").Item1);
	}

	[Fact]
	public void DotaSendsEachLine() {
		using (var console = Serve("console.py", "47611")) {
			Assert.Equal(0, Run("CaltetixHelper.exe", "dota 47611", "say one\nsay two\n").Item1);
			Assert.Equal("say one", console.StandardOutput.ReadLine());
			Assert.Equal("say two", console.StandardOutput.ReadLine());
			console.Kill();
		}
		// Nothing listens on 47612, so sending fails with exit code 1.
		Assert.Equal(1, Run("CaltetixHelper.exe", "dota 47612", "x\n").Item1);
		Assert.Equal(2, Run("CaltetixHelper.exe", "dota").Item1);
	}

	[Fact]
	public void CoverKeepsTheMiddle() {
		var source = Path.Combine(Bin, "wide.png");
		var target = Path.Combine(Bin, "cover.png");
		using (var wide = new Bitmap(400, 100)) {
			// Columns 150..249 are blue and the rest red. Scaling a 400x100 image to height 100
			// and cutting a centred 100-pixel square keeps exactly the blue band, so even x = 2
			// and x = 97 are blue.
			for (int x = 0; x < 400; x++) for (int y = 0; y < 100; y++) wide.SetPixel(x, y, x >= 150 && x < 250 ? Color.Blue : Color.Red);
			wide.Save(source);
		}
		Assert.Equal(0, Run("CaltetixHelper.exe", "cover " + source + " " + target + " 100 100").Item1);
		using (var cover = new Bitmap(target)) {
			Assert.Equal(new Size(100, 100), cover.Size);
			Assert.Equal(Color.Blue.ToArgb(), cover.GetPixel(2, 50).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), cover.GetPixel(97, 50).ToArgb());
		}
		Assert.Equal(1, Run("CaltetixHelper.exe", "cover " + source + ".missing " + target + " 100 100").Item1);
		// A zero target width is an argument error (2), whereas a missing source is a run-time
		// failure (1).
		Assert.Equal(2, Run("CaltetixHelper.exe", "cover " + source + " " + target + " 0 100").Item1);
	}

	static Dictionary<string, string> Steam(out string library) {
		// A unique folder per call keeps the downloaded workshop content of one test out of
		// another.
		var root = Path.Combine(Bin, "steam-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(root, "item", "sub"));
		// 300000 bytes plus the 2 bytes of "hi" give the 300002 reported in the downloading and
		// installed records.
		File.WriteAllBytes(Path.Combine(root, "item", "a.bin"), new byte[300000]);
		File.WriteAllText(Path.Combine(root, "item", "sub", "b.txt"), "hi");
		var item = Path.Combine(root, "item");
		File.WriteAllText(Path.Combine(root, "data"), "account 76561198000000001\nfriend 76561198000000002 1 Alice\nfriend 76561198000000003 0 Bob\n"
			+ "item 111 570 0 0 1700000000 " + item + " One\nitem 222 570 1 0 1700000000 " + item + " Banned\nitem 333 440 0 0 1700000000 " + item + " Foreign\n");
		library = Path.Combine(Stubs, "steam_api64.dll");
		return new Dictionary<string, string> { { "CALTETIX_STEAM_DATA", Path.Combine(root, "data") } };
	}

	[Fact]
	public void WorkshopJobs() {
		string library;
		var env = Steam(out library);
		var account = " 76561198000000001 ";
		Assert.Equal("CALTETIX_UGC {\"Item1\":\"status\",\"Item2\":0}\n", Run("CaltetixHelper.exe", "workshop " + library + account + "111 status 5000 20", "", env).Item2);
		var prepare = Run("CaltetixHelper.exe", "workshop " + library + account + "111 prepare 10000 20", null, env);
		Assert.Equal(0, prepare.Item1);
		var folder = Path.Combine(Path.GetDirectoryName(env["CALTETIX_STEAM_DATA"]), "workshop", "content", "111");
		Assert.Contains("{\"Item1\":\"subscribing\"}", prepare.Item2);
		Assert.Contains("{\"Item1\":\"downloading\",\"Item2\":\"0\",\"Item3\":\"300002\"}", prepare.Item2);
		// Content lands in workshop/content/111 beside the data file, and the installed record
		// ends the output.
		Assert.EndsWith("{\"Item1\":\"installed\",\"Item2\":5,\"Item3\":\"300002\",\"Item4\":\"" + folder + "\"}\n", prepare.Item2);
		Assert.Equal("hi", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
		Assert.Contains("{\"Item1\":\"query\",\"Item2\":\"111\",\"Item3\":570,\"Item4\":false,\"Item5\":5,\"Item6\":1700000000}", Run("CaltetixHelper.exe", "workshop " + library + account + "111 query 5000 20", null, env).Item2);
		var batch = Run("CaltetixHelper.exe", "workshop " + library + account + "111,222,333 query-batch 5000 20", null, env);
		// Only 111 comes back: 222 differs in the value after the app id and 333 in the app id,
		// and both are left out of the batch.
		Assert.Equal("CALTETIX_UGC {\"Item1\":\"query-batch\",\"Item2\":[{\"Item1\":\"query\",\"Item2\":\"111\",\"Item3\":570,\"Item4\":false,\"Item5\":5,\"Item6\":1700000000}]}\n", batch.Item2);
		// Account 5 differs from the account in the data file, so the run ends with
		// account_changed.
		Assert.Equal("CALTETIX_UGC {\"Item1\":\"error\",\"Item2\":\"account_changed\"}\n", Run("CaltetixHelper.exe", "workshop " + library + " 5 111 status 5000 20", "", env).Item2);
	}

	[Theory]
	[InlineData("relative/steam_api64.dll 1 111 status 5000 20")]
	[InlineData("/x/other.dll 1 111 status 5000 20")]
	[InlineData("/x/steam_api64.dll 1 0 status 5000 20")]
	[InlineData("/x/steam_api64.dll 1 111 install 5000 20")]
	[InlineData("/x/steam_api64.dll 1 111 query 999 20")]
	[InlineData("/x/steam_api64.dll 1 111 query 5000 5")]
	[InlineData("/x/steam_api64.dll 1 1,1 query-batch 5000 20")]
	[InlineData("/x/steam_api64.dll 1 1,,2 query-batch 5000 20")]
	public void WorkshopRejectsBadRequests(string arguments) {
		var result = Run("CaltetixHelper.exe", "workshop " + arguments);
		Assert.Equal(1, result.Item1);
		Assert.Equal("CALTETIX_UGC {\"Item1\":\"error\",\"Item2\":\"invalid_request\"}\n", result.Item2);
	}

	[Fact]
	public void FriendsListsTheAccountsFriends() {
		string library;
		var env = Steam(out library);
		var result = Run("CaltetixHelper.exe", "friends " + library + " 76561198000000001", "", env);
		Assert.Equal(0, result.Item1);
		// Friends come out in data-file order, with the state copied as an integer.
		Assert.Equal("CALTETIX_UGC {\"Item1\":\"friend\",\"Item2\":\"76561198000000002\",\"Item3\":\"Alice\",\"Item4\":1}\nCALTETIX_UGC {\"Item1\":\"friend\",\"Item2\":\"76561198000000003\",\"Item3\":\"Bob\",\"Item4\":0}\n", result.Item2);
		Assert.Equal(Tuple.Create(1, "CALTETIX_UGC {\"Item1\":\"error\",\"Item2\":\"account_changed\"}\n"), Run("CaltetixHelper.exe", "friends " + library + " 5", "", env));
	}
}
