/*
 * Holds the entry point and shared helpers. At start-up the program opens its own executable and
 * checks the last bytes for the SAGM mark. If the mark is there, it reads the appended content
 * table and runs the packaged game from it. Otherwise it treats the first command-line argument as
 * a folder to pack or as a script file to test-run from disk. Throw shows the error in a message
 * box and asks the application to exit instead of throwing, so callers go on and return fallback
 * values after it.
 */
using System ;

namespace SimpleAdventureGameMaker
{
	public static class Program
	{
		private static readonly System.Globalization.CompareInfo compareInfo
			= System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
		
		public static readonly string SAGMTempDirectory
			= System.IO.Path.GetTempPath();
		
		public const string SAGMMemoryExtension = ".sagm";
		public const string SAGMMark = "SAGM";
		public const string SAGMMemoryTextFile = "$memory";
		public const string SAGMTitleTextFile = "$title";
		
		public static SAGMContentManager Manager { get; private set; }
		public static Main Window { get; private set; }
		
		internal static void Throw(Exception e)
		{
			System.Windows.Forms.MessageBox.Show(e.Message, "SAGMエラー: " + e.GetType(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
			System.Windows.Forms.Application.Exit();
		}
		
		public static byte GetLengthAsByte(char c)
		{
			// The subtraction happens in int, so '\0' gives -1. Characters 0 to 255 count as one
			// byte and all others as two; for example 'A' (65) gives 1 and U+3042 gives 2.
			return (byte)(c - 1 < 255 ? 1 : 2);
		}
		
		public static bool IsEqualIgnoreWidthAndCase(char c1, char c2)
		{
			return compareInfo.Compare(c1 + "", c2 + "",
				System.Globalization.CompareOptions.IgnoreCase |
				System.Globalization.CompareOptions.IgnoreWidth) == 0;
		}
		
		public static bool IsEqualIgnoreWidthAndCase(string sz1, string sz2)
		{
			return compareInfo.Compare(sz1, sz2,
				System.Globalization.CompareOptions.IgnoreCase |
				System.Globalization.CompareOptions.IgnoreWidth) == 0;
		}
		
		public static bool IsEqualIgnoreCase(string sz1, string sz2)
		{
			return compareInfo.Compare(sz1, sz2,
				System.Globalization.CompareOptions.IgnoreCase) == 0;
		}
		
		public static char Narrow(char c) { return Narrow(c + "")[0]; }
		public static string Narrow(string sz)
		{
			return Microsoft.VisualBasic.Strings.StrConv(sz,
				Microsoft.VisualBasic.VbStrConv.Narrow);
		}
		
		public static void NarrowDirectorySeparater(ref string sz)
		{
			// Turns the full-width yen sign into a backslash, so paths typed with full-width
			// separators still resolve.
			sz = sz.Replace('￥', '\\');
		}
		
		public static string GetWithoutExtension(string path)
		{
			// Example: C:\game\img\bg.png becomes C:\game\img\bg.
			return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path));
		}
		
		public static void CenterWindowToScreen()
		{
			Window.Left = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width  - Window.Width ) / 2;
			Window.Top  = (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height - Window.Height) / 2;
		}
		
		[STAThread]
		private static void Main()
		{
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			using(Manager = new SAGMContentManager
				(System.Windows.Forms.Application.ExecutablePath))
			{
				var args = System.Environment.GetCommandLineArgs();
				Window = new Main();
				Window.Text = System.Windows.Forms.Application.ProductName + " " + System.Windows.Forms.Application.ProductVersion;
				Window.ClientSize = new System.Drawing.Size(320, 0);
				
				// BinaryWriter puts one length byte before a short string, so the mark fills the
				// last SAGMMark.Length + 1 bytes (5 for SAGM).
				Manager.Literater.Seek(-SAGMMark.Length - 1, System.IO.SeekOrigin.End);
				if(Manager.Literater.Read<string>() == SAGMMark)
				{
					// Just before the mark sits the Int64 offset where the appended data begins, 8
					// + 5 = 13 bytes from the end.
					Manager.Literater.Seek(-sizeof(long) - SAGMMark.Length - 1, System.IO.SeekOrigin.End);
					Manager.Literater.Seek(Manager.Literater.Read<long>(), System.IO.SeekOrigin.Begin);
					Window.Text = Manager.Literater.Read<string>();
					Manager.SetContentDirectory(GetWithoutExtension(System.Windows.Forms.Application.ExecutablePath) + System.IO.Path.DirectorySeparatorChar);
					for(int i = Manager.Literater.Read<int>(); 0 < i; i--)
					{
						var content = new SAGMContent();
						Manager.Literater.Read<SAGMContent>(ref content);
						// Only the entry's header is read here; its data starts at the current
						// position, which is recorded before Size bytes are skipped to reach the
						// next header.
						content.Position = Manager.Literater.Position;
						Manager.Literater.Seek(content.Size, System.IO.SeekOrigin.Current);
						Manager.List.Add(content);
					}
					// The start script name that SAGMCompiler writes after the last entry is read
					// here.
					Run(Manager.Literater.Read<string>(), GetWithoutExtension(System.Windows.Forms.Application.ExecutablePath), false);
				}
				else
				{
					// With no mark and no argument the program ends without showing its window.
					if(args.Length < 2) { return; }
					if(System.IO.Directory.Exists(args[1])) { SAGMCompiler.Compile(args[1]); }
					else
					{
						Window.Text = System.IO.Path.GetFileNameWithoutExtension(args[1]);
						Manager.SetContentDirectory(System.IO.Path.GetDirectoryName(args[1]) + System.IO.Path.DirectorySeparatorChar);
						Run(System.IO.Path.GetFileNameWithoutExtension(args[1]), GetWithoutExtension(args[1]), true);
					}
				}
			}
		}
		
		private static void Run(string startPath, string savePath, bool test)
		{
			using(var sagm = new SAGM(640, 480)) { sagm.Run(startPath, savePath, test); }
		}
	}
}
