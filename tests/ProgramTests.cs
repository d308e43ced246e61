/*
 * SAGM.exe is run as a separate process under mono through Game.Start, and xdotool finds its
 * windows, reads their captions and types keys. ErrorBoxOf plays a one-file script and returns the
 * caption of the error box it raises. Pack turns a folder into a game beside it, which the packing
 * test opens to check the layout of the bytes appended after the executable. PlayShows then runs
 * such a game and samples the whole screen for a colour.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SimpleAdventureGameMaker.Tests
{
	/// <summary>
	/// SAGM.exe and the games it packs, run as a user runs them.
	/// </summary>
	public class ProgramTests
	{
		private static readonly string Sagm = Path.Combine(Game.Bin, "SAGM.exe");
		
		/// <summary>
		/// Waits up to 20 seconds for a window of that name and returns its id, or "".
		/// </summary>
		private static string WaitForWindow(string name)
		{
			// The sleep sits in the loop's step, so the first search runs at once and later ones
			// follow every 200 ms.
			for(var deadline = DateTime.Now.AddSeconds(20); DateTime.Now < deadline; System.Threading.Thread.Sleep(200))
			{
				var id = Game.Xdotool("search --name \"" + name + "\"");
				// xdotool prints one window id per line; only the first match is used.
				if(id != "") return id.Split('\n')[0];
			}
			return "";
		}
		
		private static string ErrorBoxOf(string script)
		{
			var folder = Game.Folder("main", script);
			using(var process = Game.Start(Sagm, Path.Combine(folder, "main.txt")))
			{
				// The name is a pattern anchored at the start, so it matches any caption that
				// begins with SAGM.
				var id = WaitForWindow("^SAGM");
				// The caption is read before Return is sent, because the key is meant to dismiss
				// the box and end the program.
				var caption = id == "" ? "" : Game.Xdotool("getwindowname " + id);
				Game.Xdotool("key Return");
				bool exited = process.WaitForExit(20000);
				// The process is killed before the assertion so that a hung program does not
				// outlive a failing test.
				if(!exited) process.Kill();
				Assert.True(exited);
				// Exit code 0 shows that an error shown in the box ends the program normally
				// instead of crashing it.
				Assert.Equal(0, process.ExitCode);
				return caption;
			}
		}
		
		[Fact]
		public void MissingFileEndsInTheErrorBox()
		{
			Assert.Equal("SAGMエラー: System.IO.FileNotFoundException", ErrorBoxOf("a<BG=nothing>b"));
			Assert.Equal("SAGMエラー: System.IO.FileNotFoundException", ErrorBoxOf("a<SOUND=nothing>b<W=30>"));
		}
		
		[Fact]
		public void UnsetVariableEndsInTheErrorBox()
		{
			Assert.Equal("SAGMエラー: System.ArgumentException", ErrorBoxOf("a<$nothing>b"));
		}
		
		/// <summary>
		/// Packs the folder with SAGM.exe, puts the DLL map beside the game and returns its path.
		/// </summary>
		private static string Pack(string folder)
		{
			// Given a folder instead of a .txt file, SAGM.exe packs it into folder + ".exe".
			using(var process = Game.Start(Sagm, folder))
			{
				Assert.True(process.WaitForExit(30000));
				Assert.Equal(0, process.ExitCode);
			}
			// File.Copy throws if the target exists, so each folder can be packed only once.
			File.Copy(Sagm + ".config", folder + ".exe.config");
			return folder + ".exe";
		}
		
		[Fact]
		public void PackingAFolderWritesTheGame()
		{
			var folder = Game.Folder("$title", "Hello<JUMP=room>", "room", "Room");
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			File.WriteAllBytes(Path.Combine(folder, "sub", "pic.png"), new byte[] { 1, 2, 3 });
			using(var game = new FileLiterater())
			{
				game.OpenRead(Pack(folder));
				// The file ends with the start offset as a long, then one byte, then the mark,
				// which is why both seeks subtract the mark length plus one.
				game.Seek(-Program.SAGMMark.Length - 1, SeekOrigin.End);
				Assert.Equal(Program.SAGMMark, game.Read<string>());
				game.Seek(-sizeof(long) - Program.SAGMMark.Length - 1, SeekOrigin.End);
				long begin = game.Read<long>();
				// The package starts exactly where the copied SAGM.exe ends, so its offset equals
				// the executable's size.
				Assert.Equal(new FileInfo(Sagm).Length, begin);
				game.Seek(begin, SeekOrigin.Begin);
				Assert.Equal(Path.GetFileName(folder), game.Read<string>());
				// There are three entries: the two .txt files and the picture in the subfolder.
				Assert.Equal(3, game.Read<int>());
				var contents = new System.Collections.Generic.SortedDictionary<string, string>();
				for(int i = 0; i < 3; i++)
				{
					var content = new SAGMContent();
					game.Read(ref content);
					// The sorted keys make the check independent of packing order; the key for
					// pic.png shows that subfolder paths are kept relative.
					contents.Add(content.Path + content.Extension, Convert.ToBase64String(game.ReadBytes(content.Size)));
				}
				Assert.Equal(new[] { "$title.txt", "room.txt", Path.Combine("sub", "pic.png") }, contents.Keys);
				foreach(var pair in contents)
					Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, pair.Key))), pair.Value);
				// After the contents come the start script's name and the start offset again, just
				// before the trailing mark.
				Assert.Equal("$title", game.Read<string>());
				Assert.Equal(begin, game.Read<long>());
			}
		}
		
		/// <summary>
		/// Plays a packed game, which must end by itself, and returns whether the screen showed
		/// pixels of that colour while a window named after its folder was open.
		/// </summary>
		private static bool PlayShows(string game, Func<Color, bool> wanted)
		{
			bool seen = false, named = false;
			using(var process = Game.Start(game))
			{
				// The whole primary screen is captured because the window's position is not known.
				var bounds = Screen.PrimaryScreen.Bounds;
				using(var screen = new Bitmap(bounds.Width, bounds.Height))
				using(var g = Graphics.FromImage(screen))
					for(var deadline = DateTime.Now.AddSeconds(20); !(seen && named) && !process.HasExited && DateTime.Now < deadline; )
					{
						// The pattern matches the game's file name without ".exe" exactly.
						named |= Game.Xdotool("search --name \"^" + Path.GetFileNameWithoutExtension(game) + "$\"") != "";
						g.CopyFromScreen(0, 0, 0, 0, bounds.Size);
						// Every second pixel in each direction is checked, and a match counts only
						// once the window has been named.
						for(int x = 0; x < bounds.Width && !seen; x += 2)
							for(int y = 0; y < bounds.Height && !seen; y += 2)
								seen = named && wanted(screen.GetPixel(x, y));
					}
				Assert.True(process.WaitForExit(30000));
				Assert.Equal(0, process.ExitCode);
			}
			Assert.True(named);
			return seen;
		}
		
		[Fact]
		public void PackedGamePlaysItsTitleFromThePackage()
		{
			var game = Pack(Game.Folder("$title", "Packed text<W=60>"));
			// Removing the source folder means the text can only come from the package.
			Directory.Delete(Path.ChangeExtension(game, null), true);
			Assert.True(PlayShows(game, c => c.GetBrightness() > 0.9f));
		}
		
		[Fact]
		public void PackedGameLoopsEachTrackFromItsOwnFile()
		{
			var folder = Game.Folder("$title", "<MUSIC=a><W=15><MUSIC=b><W=15>");
			File.WriteAllBytes(Path.Combine(folder, "a.mid"), new byte[] { 1 });
			File.WriteAllBytes(Path.Combine(folder, "b.mid"), new byte[] { 2 });
			var game = Pack(folder);
			Directory.Delete(folder, true);
			// The first byte of the file that PlaySound is asked to loop, read as soon as it is asked.
			var played = new System.Collections.Generic.List<byte>();
			using(var process = Game.Start(game, null, (sender, e) =>
			{
				// Each matching stderr line is "PlaySound: play " (16 characters) followed by the
				// path and possibly " (loop)".
				var path = e.Data != null && e.Data.StartsWith("PlaySound: play ") ? e.Data.Substring(16).Replace(" (loop)", "") : "";
				if(File.Exists(path)) played.Add(File.ReadAllBytes(path)[0]);
			}))
			{
				Assert.True(process.WaitForExit(30000));
				// The untimed wait lets the asynchronous stderr handler receive its last lines
				// before the list is checked.
				process.WaitForExit();
			}
			Assert.Equal(new byte[] { 1, 2 }, played.ToArray());
		}
		
		[Fact]
		public void PackedGameFindsAMissingPictureInItsFolder()
		{
			var game = Pack(Game.Folder("$title", "<BG=pic>x<W=60>"));
			// The picture is added after packing, so it is not in the package and must be found in
			// the folder named after the game.
			Game.SaveRedPicture(Path.Combine(Path.ChangeExtension(game, null), "pic.png"));
			Assert.True(PlayShows(game, c => c.ToArgb() == Color.Red.ToArgb()));
		}
	}
}
