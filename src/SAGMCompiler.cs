/*
 * Packs a folder into a playable executable. It copies this program to folder.exe and appends the
 * folder name, every file in the folder tree with its header, the start script name, the offset
 * where the appended data began, and the SAGM mark.
 */
using System.IO;
using System.Windows.Forms;

namespace SimpleAdventureGameMaker
{
	internal static class SAGMCompiler
	{
		public static void Compile(string folderPath)
		{
			var outputPath = folderPath + ".exe";
			Program.Window.Show();
			File.Copy(Application.ExecutablePath, outputPath, true);
			using(FileLiterater result = new FileLiterater())
			{
				result.OpenAppend(outputPath);
				int index = 0;
				long begin = result.Position;
				var paths = Directory.GetFiles(folderPath + Path.DirectorySeparatorChar, "*", SearchOption.AllDirectories);
				result.Write(Path.GetFileName(folderPath));
				result.Write(paths.Length);
				foreach(var path in paths)
				{
					Program.Window.Text = index++ * 100 / paths.Length + "% " + path;
					// Stores the path relative to the folder and without extension; for example
					// C:\g\img\bg.png under C:\g becomes img\bg, with .png as the extension.
					var content = new SAGMContent(Path.GetExtension(path),
						Program.GetWithoutExtension(path.Substring(folderPath.Length + 1)),
						new FileInfo(path).Length);
					result.Write(content);
					result.WriteBytes(File.ReadAllBytes(path));
				}
				result.Write(Program.SAGMTitleTextFile);
				result.Write(begin);
				result.Write(Program.SAGMMark);
			}
		}
	}
}
