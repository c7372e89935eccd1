/*
 * Runs one of several helper modes chosen by the first command-line argument and passes the rest
 * of the arguments on to it. Each mode reports through its exit code: 2 for bad arguments, 1 for a
 * failure, 0 for success, with any results written to standard output. Win32 process calls
 * identify a running dota2.exe and compare Steam's elevation with the helper's own. Standard input
 * lines are forwarded to a local TCP port, and an image is scaled and cropped into a PNG.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

static class CaltetixHelper {
	[STAThread]
	static int Main(string[] args) {
		if (args.Length == 0) return InvalidMode();
		// The mode name is dropped so each handler sees only its own arguments, and an empty array
		// when no more arguments were given.
		var child = new string[args.Length - 1];
		Array.Copy(args, 1, child, 0, child.Length);
		switch (args[0]) {
			case "dota-version-process": return WindowsProcessInfo.WriteDotaVersionProcess(child);
			case "dota": return DotaInput.Main(child);
			case "cover": return DotaCover.Main(child);
			case "workshop": return SteamWorkshop.Main(child);
			case "friends": return SteamFriendsBridge.Main(child);
			default: return InvalidMode();
		}
	}

	static int InvalidMode() {
		Console.Error.WriteLine("INVALID_HELPER_MODE");
		return 2;
	}
}

static class WindowsProcessInfo {
	const uint QueryLimitedInformation = 0x1000;

	[DllImport("kernel32.dll")]
	static extern SafeFileHandle OpenProcess(uint access, bool inherit, int pid);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	static extern bool QueryFullProcessImageName(SafeFileHandle process, uint flags, StringBuilder image, ref int length);

	[DllImport("kernel32.dll")]
	static extern bool GetProcessTimes(SafeFileHandle process, out long created, out long exited, out long kernel, out long user);

	[DllImport("advapi32.dll")]
	static extern bool OpenProcessToken(SafeFileHandle process, uint access, out SafeFileHandle token);

	[DllImport("advapi32.dll")]
	static extern bool GetTokenInformation(SafeFileHandle token, int type, out uint value, int size, out int returned);

	static string ImagePath(SafeFileHandle process) {
		if (process.IsInvalid) return null;
		// The capacity is passed by reference, and the call overwrites it with the number of
		// characters actually written.
		var length = 32768;
		var buffer = new StringBuilder(length);
		return QueryFullProcessImageName(process, 0, buffer, ref length) ? buffer.ToString() : null;
	}

	internal static int WriteDotaVersionProcess(string[] args) {
		int pid;
		// A non-numeric, zero or negative pid is rejected before any process handle is opened.
		if (args.Length != 1 || !int.TryParse(args[0], out pid) || pid <= 0) return 2;
		using (var process = OpenProcess(QueryLimitedInformation, false, pid)) {
			var image = ImagePath(process);
			long created, exited, kernel, user;
			// If the process could not be opened, ImagePath returns null and the name check fails,
			// so any unopenable or non-Dota process gives exit code 1.
			if (!string.Equals(Path.GetFileName(image), "dota2.exe", StringComparison.OrdinalIgnoreCase) || !GetProcessTimes(process, out created, out exited, out kernel, out user)) return 1;
			// UTF-8 without a byte-order mark keeps the first output line free of a leading
			// marker.
			Console.OutputEncoding = new UTF8Encoding(false);
			// The round-trip "o" format prints the UTC creation time as ISO 8601 on the first
			// line, with the image path on the second.
			Console.WriteLine(DateTime.FromFileTimeUtc(created).ToString("o", CultureInfo.InvariantCulture));
			Console.WriteLine(image);
			return 0;
		}
	}

	/// <summary>
	/// Returns null when the token cannot be opened or queried, and otherwise whether the elevation
	/// value is nonzero.
	/// </summary>
	static bool? Elevated(SafeFileHandle process) {
		SafeFileHandle token;
		if (process.IsInvalid || !OpenProcessToken(process, 8, out token)) return null;
		using (token) {
			uint value;
			int returned;
			return GetTokenInformation(token, 20, out value, 4, out returned) ? value != 0 : default(bool?);
		}
	}

	internal static bool SteamElevationDiffers(ulong steamId) {
		try {
			using (var active = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess")) {
				if (active == null) return false;
				var pid = active.GetValue("pid") as int?;
				var user = active.GetValue("ActiveUser") as int?;
				// Only the low 32 bits of steamId are compared with ActiveUser, so a different or
				// missing signed-in user means no difference is reported.
				if (pid == null || pid.Value <= 0 || user == null || user.Value != unchecked((int)(uint)steamId)) return false;
				using (var steam = OpenProcess(QueryLimitedInformation, false, pid.Value))
				using (var current = Process.GetCurrentProcess())
				using (var helper = OpenProcess(QueryLimitedInformation, false, current.Id)) {
					var image = Path.GetFileName(ImagePath(steam));
					if (!string.Equals(image, "steam.exe", StringComparison.OrdinalIgnoreCase) && !string.Equals(image, "steamchina.exe", StringComparison.OrdinalIgnoreCase)) return false;
					var steamAdmin = Elevated(steam);
					var helperAdmin = Elevated(helper);
					// True only when both elevation states are known and differ; an unknown state
					// counts as no difference.
					return steamAdmin != null && helperAdmin != null && steamAdmin.Value != helperAdmin.Value;
				}
			}
		} catch (Exception) {
			return false;
		}
	}
}

static class DotaInput {
	internal static int Main(string[] args) {
		int port;
		if (args.Length != 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535) return 2;
		try {
			// The game's console listens on this machine; each input line is one console command.
			using (var console = new TcpClient("127.0.0.1", port))
			using (var stream = console.GetStream()) {
				string line;
				// Reading stops at end of standard input, and the connection is then closed by the
				// using blocks.
				while ((line = Console.In.ReadLine()) != null) {
					var command = Encoding.UTF8.GetBytes(line + "\n");
					stream.Write(command, 0, command.Length);
				}
				return 0;
			}
		} catch (Exception) {
			return 1;
		}
	}
}

static class DotaCover {
	internal static int Main(string[] args) {
		int width, height;
		if (args.Length != 4 || !int.TryParse(args[2], out width) || !int.TryParse(args[3], out height) || width <= 0 || height <= 0) return 2;
		try {
			using (var source = System.Drawing.Image.FromFile(args[0]))
			using (var cover = new System.Drawing.Bitmap(width, height))
			using (var graphics = System.Drawing.Graphics.FromImage(cover)) {
				// The source is scaled to fill the whole target and the overflow is cropped evenly
				// from both sides, as object-fit: cover does.
				var scale = Math.Max((double)width / source.Width, (double)height / source.Height);
				// For a 1000x500 source and a 200x200 target, scale is max(0.2, 0.4) = 0.4, and
				// the crop is 500x500 at x = 250, y = 0.
				var crop = new System.Drawing.RectangleF((float)((source.Width - width / scale) / 2), (float)((source.Height - height / scale) / 2), (float)(width / scale), (float)(height / scale));
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(source, new System.Drawing.RectangleF(0, 0, width, height), crop, System.Drawing.GraphicsUnit.Pixel);
				// args[1] is always written as PNG, whatever its file extension.
				cover.Save(args[1], ImageFormat.Png);
				return 0;
			}
		} catch (Exception) {
			return 1;
		}
	}
}
