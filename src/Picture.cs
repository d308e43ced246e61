/*
 * ReadableWritable gives one ReadWrite method for both saving and loading. Picture holds a named
 * image; an empty name yields a black bitmap the size of the window's client area.
 */
using System;
using System.Drawing;

namespace  SimpleAdventureGameMaker
{
	public abstract class ReadableWritable
	{
		public abstract void ReadWrite(FileLiterater fl);
	}
	
	public class Picture : ReadableWritable, IDisposable
	{
		public string Name;
		public Image Image { get; private set; }
		
		public override void ReadWrite(FileLiterater fl)
		{
			// Only Name is stored; the image itself is reloaded from it on read.
			fl.ReadWrite(ref Name);
			if (fl.IsRead)
			{
				Set(Name);
			}
		}
		
		public void Set(string name)
		{
			Dispose();
			// Assigns the new name and tests it for emptiness in one step.
			if (!(Name = name).Equals(""))
			{
				Image = Program.Manager.LoadImage(Name);
			}
			else
			{
				Image = new Bitmap(Program.Window.ClientSize.Width, Program.Window.ClientSize.Height);
				var graphics = Graphics.FromImage(Image);
				graphics.Clear(Color.Black);
				graphics.Dispose();
			}
		}
		
		public Picture()
		{
			Image = null;
			// Dispose checks for null, so Set can run safely here before any image exists.
			Set("");
		}
		
		public void Dispose()
		{
			if (Image != null)
			{
				Image.Dispose();
				Image = null;
			}
		}
	}
}
