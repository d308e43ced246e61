/*
 * Audio is the base for named music and sounds that save and restore their playback state through
 * ReadWrite. Load runs in the constructor and again after a read. Music plays through PlaySound
 * from a file path and writes packaged content to a temp file first; Sound uses a SoundPlayer.
 */
using System;
using System.Media;
using System.IO;

namespace SimpleAdventureGameMaker
{
	public abstract class Audio : ReadableWritable, IDisposable
	{
		public string Name;
		public AudioState State { get; protected set; }
		
		/// <summary>
		/// Writing stores Name then State; reading takes them in the same order, reloads the audio,
		/// then restarts it per the saved state, leaving it idle for any other state.
		/// </summary>
		public override void ReadWrite(FileLiterater fl)
		{
			fl.ReadWrite(ref Name);
			if (fl.IsRead)
			{
				Load();
				switch(fl.Read<AudioState>())
				{
					case AudioState.Playing:
						Play();
						break;
					case AudioState.Pausing:
						Pause();
						break;
					case AudioState.Looping:
						Loop();
						break;
				}
			}
			else
			{
				fl.Write(State);
			}
		}
		
		public Audio(string name)
		{
			Name = name;
			State = AudioState.Nothing;
			// Load is virtual and runs here, before the derived constructor body, so derived
			// fields still hold their defaults.
			Load();
		}
		
		public abstract void Load();
		public abstract void Play();
		public abstract void Loop();
		public abstract void Pause();
		public abstract void Stop();
		public abstract void Dispose();
	}
	public class Music : Audio
	{
		string temp;
		string path;
		
		public override void Load()
		{
			// Dispose stops playback and deletes any earlier temp file, so calling Load again
			// leaves no stale file behind.
			Dispose();
			object r;
			// The manager returns either packaged content, whose bytes are read next from its
			// literater, or a plain file path.
			if ((r = Program.Manager.LoadMusic(Name)) is SAGMContent)
			{
				SAGMContent content = r as SAGMContent;
				FileLiterater fl = new FileLiterater();
				// Packaged music is copied to a temp file of its own because PlaySound with
				// SND_FILENAME plays only from a file path.
				fl.OpenWrite(temp = Program.SAGMTempDirectory + Guid.NewGuid().ToString("N") + content.Extension);
				fl.WriteBytes(Program.Manager.Literater.ReadBytes(content.Size));
				fl.Close();
				path = temp;
			}
			else
			{
				temp = null;
				path = r as string;
			}
		}
		
		public override void Play()
		{
			SAGM.PlaySound(path, IntPtr.Zero, SAGM.PlaySoundFlags.SND_ASYNC | SAGM.PlaySoundFlags.SND_FILENAME);
			State = AudioState.Playing;
		}
		public override void Loop()
		{
			SAGM.PlaySound(path, IntPtr.Zero, SAGM.PlaySoundFlags.SND_ASYNC | SAGM.PlaySoundFlags.SND_LOOP | SAGM.PlaySoundFlags.SND_FILENAME);
			State = AudioState.Looping;
		}
		public override void Pause()
		{
			State = AudioState.Pausing;
			Stop();
		}
		public override void Stop()
		{
			// SND_PURGE with a null name stops the sound PlaySound is playing.
			SAGM.PlaySound(null, System.IntPtr.Zero, SAGM.PlaySoundFlags.SND_PURGE);
			State = AudioState.Stopping;
		}
		
		public override void Dispose()
		{
			Stop();
			if (temp != null)
			{
				// Only a temp copy of packaged content is deleted; a plain file path is never
				// removed.
				File.Delete(temp);
			}
			temp = null;
		}
		
		public Music(string name) : base(name)
		{
		}
	}
	public class Sound : Audio
	{
		private SoundPlayer sound;
		
		public override void Load()
		{
			// Releases the previous player and its stream before loading a new one.
			Dispose();
			sound = Program.Manager.LoadSound(Name);
		}
		
		public override void Play()
		{
			// A sound that was not found is null; its error box has already closed the window.
			if (sound != null)
				sound.Play();
			State = AudioState.Playing;
		}
		public override void Loop()
		{
			sound.PlayLooping();
			State = AudioState.Looping;
		}
		public override void Pause()
		{
			Stop();
		}
		public override void Stop()
		{
			sound.Stop();
			State = AudioState.Stopping;
		}
		
		public override void Dispose()
		{
			// The null check lets Dispose run from the first Load, when no player exists yet.
			if (sound != null)
			{
				Stop();
				if (sound.Stream != null)
				{
					sound.Stream.Dispose();
				}
				sound.Dispose();
				sound = null;
			}
		}
		
		public Sound(string name) : base(name)
		{
		}
	}
}
