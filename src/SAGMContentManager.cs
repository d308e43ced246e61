/*
 * Resolves a script's content name to data, first in the table packed into the executable and then
 * as a file under ContentDirectory. For a packed entry it seeks the shared reader to the entry's
 * data and reads exactly Size bytes, so each load must finish reading before the next seek.
 * Missing content is reported through Program.Throw and yields null.
 */
using System;
using System.Collections.Generic;

namespace SimpleAdventureGameMaker
{
	public class SAGMContentManager : IDisposable
	{
		public List<SAGMContent> List { get; private set; }
		public string ContentDirectory { get; private set; }
		public FileLiterater Literater { get; private set; }
		
		public SAGMContent SeekToFileOf(string path, List<string> extensions)
		{
			Program.NarrowDirectorySeparater(ref path);
			foreach(var content in List)
			{
				// Skips entries whose extension is not in the given list or whose path differs by
				// more than case; the first match wins.
				if(!extensions.Contains(content.Extension) || !Program.IsEqualIgnoreCase(content.Path, path)) { continue; }
				Literater.Seek(content.Position, System.IO.SeekOrigin.Begin);
				return content;
			}
			return null;
		}
		
		public string FindFile(string pathWithoutExtension, List<string> extensions)
		{
			Program.NarrowDirectorySeparater(ref pathWithoutExtension);
			foreach(var extension in extensions)
			{
				// Extensions are tried in list order. For example, bg with the image list tries
				// bg.bmp, then bg.jpg, and so on, and returns the first file that exists.
				string temp = ContentDirectory + pathWithoutExtension + extension;
				if(!System.IO.File.Exists(temp)) { continue; }
				return temp;
			}
			return null;
		}
		
		public string LoadText(string pathWithoutExtension)
		{
			var content = SeekToFileOf(pathWithoutExtension, SAGMContentExtensions.Text);
			if(content != null)
			{
				// Text is loaded through the hidden rich text box on the main window, and that
				// box's Text is returned.
				using(var stream = new System.IO.MemoryStream(Literater.ReadBytes(content.Size)))
					Program.Window.richText.LoadFile(stream, System.Windows.Forms.RichTextBoxStreamType.PlainText);
			}
			else
			{
				try { Program.Window.richText.LoadFile(FindFile(pathWithoutExtension, SAGMContentExtensions.Text), System.Windows.Forms.RichTextBoxStreamType.PlainText); }
				catch
				{
					Program.Throw(new System.IO.FileNotFoundException(
						"テキストファイル\"" + pathWithoutExtension + "\"が見つかりませんでした。"));
					return null;
				}
			}
			return Program.Window.richText.Text;
		}
		
		public System.Drawing.Image LoadImage(string pathWithoutExtension)
		{
			var content = SeekToFileOf(pathWithoutExtension, SAGMContentExtensions.Image);
			System.Drawing.Image image;
			if(content != null)
			{
				// The image reads from its stream for as long as it lives, so the stream is left
				// open.
				image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(Literater.ReadBytes(content.Size)));
			}
			else
			{
				try { image = System.Drawing.Image.FromFile(FindFile(pathWithoutExtension, SAGMContentExtensions.Image)); }
				catch
				{
					Program.Throw(new System.IO.FileNotFoundException(
						"イメージファイル\"" + pathWithoutExtension + "\"が見つかりませんでした。"));
					image = null;
				}
			}
			return image;
		}
		
		public System.Media.SoundPlayer LoadSound(string pathWithoutExtension)
		{
			var content = SeekToFileOf(pathWithoutExtension, SAGMContentExtensions.Sound);
			if(content != null)
				return new System.Media.SoundPlayer(new System.IO.MemoryStream(Literater.ReadBytes(content.Size)));
			// A missing file is turned into an exception so that the catch block reports it.
			try { return new System.Media.SoundPlayer(FindFile(pathWithoutExtension, SAGMContentExtensions.Sound) ?? throw new System.IO.FileNotFoundException()); }
			catch
			{
				Program.Throw(new System.IO.FileNotFoundException(
					"サウンドファイル\"" + pathWithoutExtension + "\"が見つかりませんでした。"));
				return null;
			}
		}
		
		public object LoadMusic(string pathWithoutExtension)
		{
			var content = SeekToFileOf(pathWithoutExtension, SAGMContentExtensions.Music);
			// Returns either the packed SAGMContent or a disk path string, so callers must check
			// which type they got.
			if(content != null) return content;
			try { return FindFile(pathWithoutExtension, SAGMContentExtensions.Music) ?? throw new System.IO.FileNotFoundException(); }
			catch
			{
				Program.Throw(new System.IO.FileNotFoundException(
					"ミュージックファイル\"" + pathWithoutExtension + "\"が見つかりませんでした。"));
				return null;
			}
		}
		
		public void SetContentDirectory(string contentDirectory) { ContentDirectory = contentDirectory; }
		
		public void Dispose() { Literater.Dispose(); }
		
		public SAGMContentManager(string path)
		{
			List = new List<SAGMContent>();
			Literater = new FileLiterater();
			// Opens the program's own executable for reading; the content list stays empty until
			// Program.Main fills it.
			Literater.OpenRead(path);
		}
	}
}
