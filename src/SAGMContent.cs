/*
 * Describes one file packed into the executable, and lists which extensions count as text, image,
 * sound and music.
 */
namespace SimpleAdventureGameMaker
{
	public static class SAGMContentExtensions
	{
		public static System.Collections.Generic.List<string> Text
			= new System.Collections.Generic.List<string>(new string[] { ".txt" });
		
		public static System.Collections.Generic.List<string> Image
			= new System.Collections.Generic.List<string>(new string[] { ".bmp", ".jpg", ".jpeg", ".gif", ".png", ".ico" });
		
		public static System.Collections.Generic.List<string> Sound
			= new System.Collections.Generic.List<string>(new string[] { ".wav" });
		
		public static System.Collections.Generic.List<string> Music
			= new System.Collections.Generic.List<string>(new string[] { ".mid", ".mp3" });
	}
	
	public class SAGMContent : ReadableWritable
	{
		public string Extension;
		public string Path;
		public long Size;
		public long Position;
		
		/// <summary>
		/// Only extension, path and size are stored, in this order; Position is set after loading
		/// to the offset where the file's data begins.
		/// </summary>
		public override void ReadWrite(FileLiterater fl)
		{
			fl.ReadWrite(ref Extension);
			fl.ReadWrite(ref Path);
			fl.ReadWrite(ref Size);
		}
		
		public SAGMContent(string extension, string withoutExtensionPath, long size)
		{
			Extension = extension;
			Path = withoutExtensionPath;
			Size = size;
			// A position of -1 marks an entry whose data has not been located.
			Position = -1;
		}
		
		public SAGMContent() : this("", "", -1) { }
	}
}
