// Stand-in for the installer engine: creates the trace ring that InstallerTrace.Watch reads, starts a
// child process to be the engine pid, writes the entries of a script file into the ring while the
// child lives, and runs Installer.exe in this same process (under Mono a named memory map is visible
// only inside its own process). Usage: Engine.exe <script> <profile> <version> [update attempt id]
// Script lines, tab-separated: kind operation [source [target [nsisError [result [winError]]]]]
// A line "exit" ends the child there, so what follows is never written.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static class Engine {
	const int Header = 32, Capacity = 256, Slot = 4384;

	[DllImport("kernel32.dll")]
	static extern ulong GetTickCount64();

	static void Text(MemoryMappedViewAccessor view, long offset, string value, int size) {
		var bytes = new byte[size];
		Encoding.Unicode.GetBytes(value, 0, Math.Min(value.Length, size / 2 - 1), bytes, 0);
		view.WriteArray(offset, bytes, 0, size);
	}

	static int Main(string[] args) {
		if (args.Length < 3 || args.Length > 4) return 2;
		var attempt = Guid.NewGuid().ToString("D");
		var started = (long)GetTickCount64();
		Console.WriteLine(attempt);
		using (var ring = MemoryMappedFile.CreateNew("Local\\CALTETIXInstallerTrace-" + attempt, Header + (long)Capacity * Slot))
		using (var view = ring.CreateViewAccessor())
		using (var child = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false })) {
			var installer = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe"));
			var arguments = new List<string> { args[1], attempt, args[2], started.ToString(), child.Id.ToString() };
			if (args.Length == 4) arguments.Add(args[3]);
			object code = null;
			var watch = new Thread(delegate() { code = installer.EntryPoint.Invoke(null, new object[] { arguments.ToArray() }); });
			watch.Start();
			int sequence = 0;
			foreach (var line in File.ReadAllLines(args[0])) {
				var fields = line.Split('\t');
				if (fields[0] == "exit") break;
				if (fields.Length < 2) continue;
				Thread.Sleep(100);
				long offset = Header + (long)(++sequence % Capacity) * Slot;
				view.Write(offset + 4, child.Id);
				view.Write(offset + 8, (long)GetTickCount64());
				view.Write(offset + 16, fields.Length > 4 ? int.Parse(fields[4]) : 0);
				view.Write(offset + 20, fields.Length > 5 ? int.Parse(fields[5]) : 0);
				view.Write(offset + 24, fields.Length > 6 ? int.Parse(fields[6]) : 0);
				Text(view, offset + 32, fields[0], 128);
				Text(view, offset + 160, fields[1], 128);
				Text(view, offset + 288, fields.Length > 2 ? fields[2] : "", 2048);
				Text(view, offset + 2336, fields.Length > 3 ? fields[3] : "", 2048);
				// The slot's sequence and then the header's are written last, so the reader never
				// sees a half-written entry as current.
				view.Write(offset, sequence);
				view.Write(0, sequence);
			}
			Thread.Sleep(500);
			child.Kill();
			child.WaitForExit();
			watch.Join();
			return code is int ? (int)code : 1;
		}
	}
}
