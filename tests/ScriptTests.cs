/*
 * Every test writes a script into a new folder with Game.Folder, plays it in this process with
 * Game.Play and then inspects the laid-out lines, the Memory fields, the back buffer, or values
 * sampled in onTick while the script runs. Game.Play replaces the Window and Manager statics of
 * Program and the key test presses real keys through xdotool, so these tests depend on parallel
 * test runs being off. A line shown by Game.Lines starts with "[]", the format entry at its head.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SimpleAdventureGameMaker.Tests
{
	/// <summary>
	/// Each script tag as SAGM.Run plays it in test mode.
	/// </summary>
	public class ScriptTests
	{
		[Fact]
		public void TextWrapsAtTextColsAndKeepsBannedHeadsAndTails()
		{
			var sagm = Game.Play(Game.Folder("main", new string('a', 35) + ",\n" + new string('b', 34) + "(c"));
			// The comma stays after the full row of a's instead of starting a line, the wrap plus
			// the newline leave an empty line, and "(" moves down to stay with c instead of ending
			// a line.
			Assert.Equal(new[] { "[]" + new string('a', 35) + ",", "", new string('b', 34), "(c" }, Game.Lines(sagm));
		}
		
		[Fact]
		public void RubySpansItsBaseText()
		{
			// The ruby sits on a with length 2, so it spans both a and b.
			Assert.Equal(new[] { "[]a(2:xy)bc" }, Game.Lines(Game.Play(Game.Folder("main", "<?ab=xy>c"))));
		}
		
		[Fact]
		public void CommentSwallowsTextAndCommands()
		{
			var sagm = Game.Play(Game.Folder("main", "a<!>hidden<T=4>\n<%!>b"));
			Assert.Equal(new[] { "[]ab" }, Game.Lines(sagm));
			// An indent of 0 shows that the <T=4> inside the comment was never run.
			Assert.Equal(0, sagm.Memory.Indent);
		}
		
		[Fact]
		public void LiteralKeepsTagCharactersAsText()
		{
			// Inside <#...#> tags are plain text, and <##> produces a single #.
			Assert.Equal(new[] { "[]a<K>=xb#" }, Game.Lines(Game.Play(Game.Folder("main", "a<#<K>=x#>b<##>"))));
		}
		
		[Fact]
		public void BackgroundIsShownAndCleared()
		{
			var folder = Game.Folder("main", "<BG=pic>a<W=5><%BG>b<W=5>");
			Game.SaveRedPicture(Path.Combine(folder, "pic.png"));
			bool red = false;
			// The point is sampled every tick because the red picture only shows between the two
			// waits.
			var sagm = Game.Play(folder, "main", s => red |= s.BackBuffer.GetPixel(600, 400).ToArgb() == Color.Red.ToArgb());
			Assert.True(red);
			Assert.Equal(Color.Black.ToArgb(), sagm.BackBuffer.GetPixel(600, 400).ToArgb());
		}
		
		[Fact]
		public void MusicLoopsPausesResumesAndStops()
		{
			var folder = Game.Folder("main", "<MUSIC=tune><W=5><PAUSE><W=5><%PAUSE><W=5><%MUSIC><W=5>");
			File.WriteAllBytes(Path.Combine(folder, "tune.mid"), new byte[] { 0x4D, 0x54, 0x68, 0x64 });
			var states = new List<AudioState>();
			Game.Play(folder, "main", s =>
			{
				// A state is recorded only when it changes, so the list holds the sequence of
				// distinct states.
				if(s.Memory.AudioHash.ContainsKey(AudioKey.MUSIC) && (states.Count == 0 || states.Last() != s.Memory.AudioHash[AudioKey.MUSIC].State))
					states.Add(s.Memory.AudioHash[AudioKey.MUSIC].State);
			});
			Assert.Equal(new[] { AudioState.Looping, AudioState.Stopping, AudioState.Looping, AudioState.Stopping }, states.ToArray());
		}
		
		[Fact]
		public void SoundPlays()
		{
			var folder = Game.Folder("main", "<SOUND=beep><W=3>");
			var wave = new List<byte>();
			// 36 + 800 is the RIFF size: 36 header bytes after it plus 800 one-byte samples at
			// 8000 Hz.
			foreach(var part in new object[] { "RIFF", 36 + 800, "WAVEfmt ", 16, (short)1, (short)1, 8000, 8000, (short)1, (short)8, "data", 800 })
				wave.AddRange(part is string ? System.Text.Encoding.ASCII.GetBytes((string)part) : part is short ? BitConverter.GetBytes((short)part) : BitConverter.GetBytes((int)part));
			wave.AddRange(Enumerable.Repeat((byte)128, 800));
			File.WriteAllBytes(Path.Combine(folder, "beep.wav"), wave.ToArray());
			// The state is read after the script has ended.
			Assert.Equal(AudioState.Playing, Game.Play(folder).Memory.AudioHash[AudioKey.SOUND].State);
		}
		
		[Fact]
		public void KeyWaitGoesOnWhenZIsPressed()
		{
			bool pressed = false;
			try
			{
				var sagm = Game.Play(Game.Folder("main", "a<K>b"), "main", s =>
				{
					// A Wait of -1 marks the key wait, and z is pressed only once; the finally
					// releases it so later tests do not see it held.
					if(s.Memory.Wait == -1 && !pressed) { Game.Xdotool("keydown z"); pressed = true; }
				});
				Assert.True(pressed);
				Assert.Equal(0, sagm.Memory.TextCount);
				Assert.Equal(new[] { "[]ab" }, Game.Lines(sagm));
			}
			finally { Game.Xdotool("keyup z"); }
		}
		
		[Fact]
		public void ClearEmptiesTheTextArea()
		{
			Assert.Equal(new[] { "[]b" }, Game.Lines(Game.Play(Game.Folder("main", "a<C>b"))));
		}
		
		[Fact]
		public void WaitFadeAndGapHoldTheScript()
		{
			int fade = 0;
			var start = Environment.TickCount;
			var sagm = Game.Play(Game.Folder("main", "<W=15><B><G=10>ab<%G>c"), "main", s => fade = Math.Max(fade, s.Memory.Fade));
			// 15 frames of wait, 8 of darkening and 10 after each of a and b, at 30 frames a second.
			Assert.True(Environment.TickCount - start >= 43 * 1000 / 30);
			// <B> darkens the screen fully, so Fade peaks at 255.
			Assert.Equal(255, fade);
			// <%G> turns the gap back to 0.
			Assert.Equal(0, sagm.Memory.Gap);
		}
		
		[Fact]
		public void BackspaceAndBacklineRemoveText()
		{
			// <BS=2> removes b and c, <BS> removes x, and <BL> removes "line" along with the line
			// break before it.
			Assert.Equal(new[] { "[]ade" }, Game.Lines(Game.Play(Game.Folder("main", "abc<BS=2>dx<BS>\nline<BL>e"))));
		}
		
		[Fact]
		public void FormatTagsResetColorIndentAndDefault()
		{
			var sagm = Game.Play(Game.Folder("main", "<F>a<%F><I>b<U>c<S>d<R>e<COLOR=0xFF0000>f<T>\ng<DEFAULT>h"));
			// <U> and <S> add to the italic style rather than replacing it, while <%F>, <R> and
			// the colour change each give an entry with no styles.
			Assert.Equal(new[] { "[][F]a[][I]b[IU]c[IUS]d[]e[]f", "g[][][]h" }, Game.Lines(sagm));
			var lines = Game.DataLines(sagm);
			// Count - 2 skips the final f and gives the entry from <COLOR>; for red text the
			// shadow comes out cyan.
			var color = lines[0].DataList[lines[0].DataList.Count - 2].Change;
			Assert.Equal(new[] { Color.Red.ToArgb(), Color.Cyan.ToArgb() }, new[] { color.TextColor.ToArgb(), color.ShadowColor.ToArgb() });
			Assert.Equal(8, lines[1].Indent);
			var reset = lines[1].DataList[3].Change;
			Assert.Equal(new[] { Color.White.ToArgb(), Color.Black.ToArgb() }, new[] { reset.TextColor.ToArgb(), reset.ShadowColor.ToArgb() });
			// <DEFAULT> clears the indent that <T> gave the second line.
			Assert.Equal(0, sagm.Memory.Indent);
		}
		
		[Fact]
		public void TitleChangeAndQuitLeaveTheScript()
		{
			var quit = Game.Play(Game.Folder("main", "a<QUIT>b"));
			Assert.Equal(new[] { "[]a" }, Game.Lines(quit));
			Assert.Equal(0, quit.Memory.TextCount);
			// <CHANGE> does not return, so b after it is never shown.
			Assert.Equal(new[] { "[]ac" }, Game.Lines(Game.Play(Game.Folder("main", "a<CHANGE=other>b", "other", "c"))));
			bool again = false;
			var title = Game.Play(Game.Folder("main", "s<JUMP=sub>n", "sub", "u<TITLE>"), "main", s =>
			{
				// <TITLE> restarts from main, so "susu" shows it ran twice; the form is closed to
				// end the run.
				if(Game.Lines(s)[0].StartsWith("[]susu")) { again = true; s.Form.Close(); }
			});
			Assert.True(again);
			Assert.DoesNotContain("n", Game.Lines(title)[0]);
		}
		
		[Fact]
		public void InlineStyleWrapsItsText()
		{
			Assert.Equal(new[] { "[]Hi [F]bold[] there" }, Game.Lines(Game.Play(Game.Folder("main", "Hi <F=bold> there"))));
		}
		
		[Fact]
		public void JumpReturnsToTheCaller()
		{
			var jump = Game.Play(Game.Folder("main", "A<JUMP=sub>C", "sub", "B"));
			Assert.Equal(new[] { "[]ABC" }, Game.Lines(jump));
			Assert.Equal(0, jump.Memory.TextCount);
			// A script entered with <CHANGE> inside a jump still returns to the jump's caller when
			// it ends.
			Assert.Equal(new[] { "[]ABCD" }, Game.Lines(Game.Play(Game.Folder("main", "A<JUMP=sub>D", "sub", "B<CHANGE=other>", "other", "C"))));
			Assert.Equal(new[] { "[]漢(2:かんじ)字をB続きの文" }, Game.Lines(Game.Play(Game.Folder("main", "<?漢字=かんじ>を<JUMP=sub>続きの文", "sub", "B"))));
		}
		
		[Fact]
		public void VariablesKeepAndShowValues()
		{
			var sagm = Game.Play(Game.Folder("main", "<$n=5><$n=6><$n>:<$s=#x y#><$s>"));
			Assert.Equal(new[] { "[]6:x y" }, Game.Lines(sagm));
			// Setting n twice keeps a single entry, so only n and s are stored.
			Assert.Equal(2, sagm.Memory.VariableList.Count);
		}
		
		[Fact]
		public void AlignPlacesEachLine()
		{
			var sagm = Game.Play(Game.Folder("main", "<ALIGN=LEFT>ab\n<ALIGN=RIGHT>ab\n<ALIGN=CENTER>ab\n<ALIGN=JUSTIFY>ab<W=3>"));
			// 34 half-width cells of 16 pixels; "ab" leaves 32 of them free.
			var left = Game.TextColumns(sagm.BackBuffer, 0);
			// Left: the first glyph starts in the first 16-pixel cell and the second ends soon
			// after.
			Assert.InRange(left[0], 0, 15);
			Assert.InRange(left[1], 16, 40);
			// Right: 32 free cells put the text at 512 pixels; center: half of them, 256.
			Assert.InRange(Game.TextColumns(sagm.BackBuffer, 1)[0], 32 * 16, 33 * 16);
			Assert.InRange(Game.TextColumns(sagm.BackBuffer, 2)[0], 16 * 16, 17 * 16);
			var justify = Game.TextColumns(sagm.BackBuffer, 3);
			Assert.InRange(justify[0], 0, 15);
			// Justify keeps a at the left edge and pushes b out to the last cells of the line.
			Assert.InRange(justify[1], 33 * 16, 35 * 16);
		}
	}
}
