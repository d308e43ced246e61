using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleAdventureGameMaker.Tests
{
	/// <summary>
	/// Makes game folders and plays their scripts as Program.Main joins the program in test mode.
	/// </summary>
	internal static class Game
	{
		public static readonly string Bin = Path.GetDirectoryName(typeof(Program).Assembly.Location);
		
		/// <summary>
		/// A new folder holding a text file for each name and text pair.
		/// </summary>
		public static string Folder(params string[] namesAndTexts)
		{
			var folder = Path.Combine(Path.GetTempPath(), "sagm-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			for(int i = 0; i < namesAndTexts.Length; i += 2)
				File.WriteAllText(Path.Combine(folder, namesAndTexts[i] + ".txt"), namesAndTexts[i + 1]);
			return folder;
		}
		
		/// <summary>
		/// Runs the script until it ends by itself; after 30 seconds every window is closed, which
		/// also ends it. onTick is called every 20 ms while it runs.
		/// </summary>
		public static SAGM Play(string folder, string name = "main", Action<SAGM> onTick = null)
		{
			typeof(Program).GetProperty("Window").SetValue(null, new Main());
			typeof(Program).GetProperty("Manager").SetValue(null, new SAGMContentManager(typeof(Program).Assembly.Location));
			Program.Manager.SetContentDirectory(folder + Path.DirectorySeparatorChar);
			var sagm = new SAGM(640, 480);
			var deadline = DateTime.Now.AddSeconds(30);
			using(var timer = new Timer { Interval = 20 })
			{
				timer.Tick += (sender, e) =>
				{
					if(DateTime.Now > deadline)
						foreach(var form in Application.OpenForms.Cast<Form>().ToList()) { form.Close(); }
					else if(onTick != null)
						onTick(sagm);
				};
				timer.Start();
				try { sagm.Run(name, Path.Combine(folder, name), true); }
				finally
				{
					Program.Window.Dispose();
					Program.Manager.Dispose();
				}
			}
			return sagm;
		}
		
		/// <summary>
		/// Each laid-out line as text: a format entry shows as [FIUS] with the styles it turns on,
		/// a character with ruby is followed by (length:ruby).
		/// </summary>
		public static List<string> Lines(SAGM sagm)
		{
			var lines = new List<string>();
			foreach(var line in DataLines(sagm))
			{
				var text = new StringBuilder();
				foreach(var data in line.DataList)
				{
					if(data.Change != null)
						text.Append("[" + (data.Change.Bold ? "F" : "") + (data.Change.Italic ? "I" : "")
							+ (data.Change.Underline ? "U" : "") + (data.Change.Strikeout ? "S" : "") + "]");
					else
						text.Append(data.Character);
					if(data.Ruby != null)
						text.Append("(" + data.Ruby.Length + ":" + data.Ruby.Text + ")");
				}
				lines.Add(text.ToString());
			}
			return lines;
		}
		
		public static List<SAGM.TextDataLine> DataLines(SAGM sagm)
		{
			var lines = new List<SAGM.TextDataLine>();
			for(var e = sagm.Memory.GetLineEnumerator(); e.MoveNext(); ) { lines.Add(e.Current); }
			return lines;
		}
		
		/// <summary>
		/// The leftmost and rightmost columns where the text of a line (32-pixel font, 48-pixel
		/// lines) is bright, or -1 for none.
		/// </summary>
		public static int[] TextColumns(System.Drawing.Bitmap image, int line)
		{
			int left = -1, right = -1;
			for(int x = 0; x < image.Width; x++)
				for(int y = line * 48 + 16; y < line * 48 + 48; y++)
					if(image.GetPixel(x, y).GetBrightness() > 0.5f)
					{
						if(left < 0) left = x;
						right = x;
					}
			return new[] { left, right };
		}
		
		public static void SaveRedPicture(string path)
		{
			using(var picture = new System.Drawing.Bitmap(640, 480))
			{
				using(var g = System.Drawing.Graphics.FromImage(picture)) { g.Clear(System.Drawing.Color.Red); }
				picture.Save(path, System.Drawing.Imaging.ImageFormat.Png);
			}
		}
		
		/// <summary>
		/// Starts a program under Mono with the stand-in library on the search path; onError, if
		/// given, gets each line that it writes on standard error.
		/// </summary>
		public static Process Start(string exe, string argument = null, DataReceivedEventHandler onError = null)
		{
			var info = new ProcessStartInfo("mono", "\"" + exe + "\"" + (argument == null ? "" : " \"" + argument + "\"")) { UseShellExecute = false, RedirectStandardError = onError != null };
			info.EnvironmentVariables["LD_LIBRARY_PATH"] = Bin;
			var process = Process.Start(info);
			if(onError != null)
			{
				process.ErrorDataReceived += onError;
				process.BeginErrorReadLine();
			}
			return process;
		}
		
		/// <summary>
		/// Runs xdotool and returns what it printed.
		/// </summary>
		public static string Xdotool(string arguments)
		{
			var info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using(var process = Process.Start(info))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output.Trim();
			}
		}
	}
}
