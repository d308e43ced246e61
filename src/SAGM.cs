/*
 * Runs a text-adventure player. Script text is read one character per frame, and tags are parsed
 * into command entries. Characters and command results pass through a ready queue into a list of
 * laid-out lines, which Draw paints over a background with GDI. MemoryData holds the play state:
 * the stack of running scripts with their read offsets, the ready queue, the laid-out lines,
 * variables, fonts, pictures and audio, all saved and loaded as a unit. Run owns the loop: it
 * polls the keyboard, toggles full screen, calls Calc once per frame and draws only when the frame
 * still has time. Commands are looked up by name in CommandHash, which MakeCommandHash fills; a
 * command changes state, queues entries at the front of the queue, or returns text that is typed
 * out next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SimpleAdventureGameMaker
{
    internal class SAGM : IDisposable
    {
        /// <summary>
        /// Bit flags for DEVMODE.dmFields, telling ChangeDisplaySettings which fields of the
        /// structure carry values. Run sets only PelsWidth and PelsHeight, when it enters full
        /// screen.
        /// </summary>
        [System.Flags]
        public enum DM
        {
            Orientation = 0x00000001,
            PaperSize = 0x00000002,
            PaperLength = 0x00000004,
            PaperWidth = 0x00000008,
            Scale = 0x00000010,
            Position = 0x00000020,
            NUP = 0x00000040,
            DisplayOrientation = 0x00000080,
            Copies = 0x00000100,
            DefaultSource = 0x00000200,
            PrintQuality = 0x00000400,
            Color = 0x00000800,
            Duplex = 0x00001000,
            YResolution = 0x00002000,
            TTOption = 0x00004000,
            Collate = 0x00008000,
            FormName = 0x00010000,
            LogPixels = 0x00020000,
            BitsPerPixel = 0x00040000,
            PelsWidth = 0x00080000,
            PelsHeight = 0x00100000,
            DisplayFlags = 0x00200000,
            DisplayFrequency = 0x00400000,
            ICMMethod = 0x00800000,
            ICMIntent = 0x01000000,
            MediaType = 0x02000000,
            DitherType = 0x04000000,
            PanningWidth = 0x08000000,
            PanningHeight = 0x10000000,
            DisplayFixedOutput = 0x20000000,

        }
        /// <summary>
        /// Win32 DEVMODE laid out field by field in sequence with ANSI strings, so it can be passed
        /// by reference to ChangeDisplaySettings. dmSize has to hold Marshal.SizeOf of the
        /// structure before the call, as Run sets it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            public const int CCHDEVICENAME = 32;
            public const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public DM dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
            public int dmPositionX;
            public int dmPositionY;
        }
        /// <summary>
        /// Flags for ChangeDisplaySettings; Run passes FullScreen to switch to a temporary mode and
        /// Reset when going back to a window.
        /// </summary>
        [Flags()]
        public enum CDS_Flags
        {
            Zero = 0,
            UpdateRegistry = 0x00000001,
            Test = 0x00000002,
            FullScreen = 0x00000004,
            Global = 0x00000008,
            PrimarySet = 0x00000010,
            // Value is out of documented order, but is in spec.
            Reset = 0x40000000,
            NoReset = 0x10000000
        }
        /// <summary>
        /// Result codes returned by ChangeDisplaySettings.
        /// </summary>
        public enum DISP_CHANGE
        {
            Successful = 0,
            Restart = 1,
            Failed = -1,
            BadMode = -2,
            NotUpdated = -3,
            BadFlags = -4,
            BadParam = -5,
            BadDualView = -1
        }
        /// <summary>
        /// Effect kinds kept in MemoryData.Effect and saved with it.
        /// </summary>
        public enum Effect { Flash, Shake }
        [Flags()] public enum PlaySoundFlags
        {
            /// <summary>play synchronously (default)</summary>
            SND_SYNC = 0x0000,
            /// <summary>play asynchronously</summary>
            SND_ASYNC = 0x0001,
            /// <summary>silence (!default) if sound not found</summary>
            SND_NODEFAULT = 0x0002,
            /// <summary>pszSound points to a memory file</summary>
            SND_MEMORY = 0x0004,
            /// <summary>loop the sound until next sndPlaySound</summary>
            SND_LOOP = 0x0008,
            /// <summary>don't stop any currently playing sound</summary>
            SND_NOSTOP = 0x0010,
            /// <summary>Don't wait if the driver is busy</summary>
            SND_NOWAIT = 0x00002000,
            /// <summary>name is a registry alias</summary>
            SND_ALIAS = 0x00010000,
            /// <summary>alias is a predefined id</summary>
            SND_ALIAS_ID = 0x00110000,
            /// <summary>name is file name</summary>
            SND_FILENAME = 0x00020000,
            /// <summary>name is resource name or atom</summary>
            SND_RESOURCE = 0x00040004,
            /// <summary>purge non-static events for task</summary>
            SND_PURGE = 0x0040,
            /// <summary>look for application specific association</summary>
            SND_APPLICATION = 0x0080
        }
        /// <summary>
        /// Plays a sound through the multimedia library; the flags choose whether pszSound names a
        /// file, an alias or a resource, and whether the call blocks.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool PlaySound(string pszSound, IntPtr hmod, PlaySoundFlags fdwSound);
        [DllImport("user32.dll")]
        public static extern DISP_CHANGE ChangeDisplaySettings(ref DEVMODE devMode, CDS_Flags cdsFlags);
        /// <summary>
        /// Draw uses these GDI calls on the back buffer's device context: SetTextColor, SetBkMode
        /// and TextOut draw each glyph, and SelectObject and DeleteObject swap font handles.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern int SetTextColor(IntPtr hdc, int crColor);
        [DllImport("gdi32.dll")]
        public static extern int SetBkColor(IntPtr hdc, int crColor);
        [DllImport("gdi32.dll")]
        public static extern int SetBkMode(IntPtr hdc, int iBkMode);
        [DllImport("gdi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool TextOut(IntPtr hdc, int nXStart, int nYStart, string lpString, int cbString);
        [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        /// <summary>
        /// Win32 RECT layout, built from a System.Drawing.Rectangle by copying its four edges.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(System.Drawing.Rectangle r)
            {
                this.Left = r.Left;
                this.Top = r.Top;
                this.Bottom = r.Bottom;
                this.Right = r.Right;
            }
        }

        /// <summary>
        /// Background modes for SetBkMode. Draw uses TRANSPARENT so glyph cells are not filled,
        /// which lets the shadow pass show under the text pass.
        /// </summary>
        private const int TRANSPARENT = 1;
        private const int OPAQUE = 2;
        /// <summary>
        /// Defaults for MemoryData: font name and height in pixels, the text box origin in pixels,
        /// and its size of 34 half-width cells across by 10 lines.
        /// </summary>
        private const string DefaultFontName = "ＭＳ ゴシック";
        private const int DefaultFontSize = 32;
        private const int DefaultTextLeft = 0;
        private const int DefaultTextTop = 0;
        private const int DefaultTextCols = 34;
        private const int DefaultTextRows = 10;
        /// <summary>
        /// Script syntax, compared after Program.Narrow. '&lt;' opens a tag and '&gt;' ends it. '#'
        /// starts and ends a quoted run taken literally. '=' separates arguments. '%' before a
        /// command name selects its closing form. "!" is the comment command.
        /// </summary>
        private const char CharBegin = '<';
        private const char CharEnd = '>';
        private const char CharString = '#';
        private const char CharSeparator = '=';
        private const char CharClose = '%';
        private const string CommandComment = "!";
        /// <summary>
        /// Frames to pause after a character in WaitCharList. DefaultIndent is in half-width cells,
        /// and DefaultFadeSpeed is added to the fade alpha each frame.
        /// </summary>
        private const int WaitCharWait = 5;
        private const int DefaultIndent = 8;
        private const int DefaultFadeSpeed = 32;

        /// <summary>
        /// A command receives whether it was written in its closing form and its arguments, with
        /// Args[0] the command name. Calc pushes the returned string to the front of the ready
        /// queue as characters, so returning "" types nothing.
        /// </summary>
        private delegate string CommandDelegate(bool close, Variable[] args);

        private Dictionary<string, CommandDelegate> CommandHash { get; set; }
        /// <summary>
        /// Registers a command under its name; registering the same name twice makes Dictionary.Add
        /// throw.
        /// </summary>
        private void Add(string key, CommandDelegate command)
        { CommandHash.Add(key, command); }
        public void ThrowCloseNotImplementedException(Variable command)
        { Program.Throw(new NotImplementedException("命令\"" + command.GetString() + "\"は％でクローズできません！")); }
        /// <summary>
        /// Wraps each argument as a Variable: strings as string values, anything else unboxed as an
        /// int, so a non-int value throws InvalidCastException. The entry goes to the front of the
        /// ready queue, so it runs before anything already queued, and several calls in a row run
        /// in reverse order.
        /// </summary>
        public void CallCommand(bool close, params object[] args)
        {
            List<Variable> vs = new List<Variable>();
            foreach (object argument in args)
                if (argument is Variable)
                    vs.Add((Variable)argument);
                else if (argument is string)
                    vs.Add(new VariableOfString((string)argument));
                else
                    vs.Add(new VariableOfInteger((int)argument));
            Memory.AddReadyFirst(new TextDataReady(close, vs.ToArray()));
        }
        /// <summary>
        /// Builds and queues the entry the same way as CallCommand. Calc uses it at a full page,
        /// queuing "C" and then "K" so that "K" ends up first.
        /// </summary>
        public void CallCommandImmediately(bool close, params object[] args)
        {
            List<Variable> vs = new List<Variable>();
            foreach (object argument in args)
                if (argument is Variable)
                    vs.Add((Variable)argument);
                else if (argument is string)
                    vs.Add(new VariableOfString((string)argument));
                else
                    vs.Add(new VariableOfInteger((int)argument));
            Memory.AddReadyFirst(new TextDataReady(close, vs.ToArray()));
        }
        /// <summary>
        /// Settings that shape the text are not applied here. A command appends a TextChange entry
        /// to the current line, copying the other settings from Memory, and Draw applies the entry
        /// when it reaches it. Draw also writes the applied values back into Memory, so Memory's
        /// font, colours and alignment follow the last change entry drawn.
        /// </summary>
        public void MakeCommandHash()
        {
            CommandHash = new Dictionary<string, CommandDelegate>();

            // 通常テキスト
            Add("", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Args[1] holds quoted text; returning it has Calc queue it to be typed next.
                return args[1].GetString();
            });

            // コメント
            Add(CommandComment, (close, args) =>
            {
                // "<!>" opens a comment and "<%!>" closes it; Calc reads IsComment to swallow
                // everything until the close.
                IsComment = !close;
                return "";
            });

            // ルビ
            Add("?", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // "<?base=reading>" pushes the base text to the front of the queue in reverse, so
                // it comes out in order. Its first character is then popped, given a TextRuby with
                // the base length and the reading, and put back. The reading is therefore drawn
                // above the first base character: for base "漢字", 字 is pushed, then 漢, and 漢
                // carries the ruby.
                string rb = Microsoft.VisualBasic.Strings.StrReverse(args[1].GetString());
                for (int i = 0; i < rb.Length; Memory.AddReadyFirst(new TextDataReady(rb[i++])))
                    ;
                TextDataReady tdr = Memory.PopReady();
                tdr.Ruby = new TextRuby(args[1].GetString().Length, args[2].GetString());
                Memory.AddReadyFirst(tdr);
                return "";
            });

            // 変数
            Add("$", (close, args) =>
            {
                if (close)
                {
                    ThrowCloseNotImplementedException(args[0]);
                    return "";
                }
                // "$name=value" keeps the value under that name, replacing an earlier one;
                // "$name" puts the value into the text.
                string name = args[1].GetString();
                // Find gives null for an unknown name, which the reading branch below reports as
                // undefined.
                Variable variable = Memory.VariableList.Find(v => v.Name == name);
                if (args.Length > 2)
                {
                    Memory.VariableList.Remove(variable);
                    // The assigned argument object itself is renamed and stored, keeping the
                    // integer or string type the parser gave it.
                    args[2].Name = name;
                    Memory.VariableList.Add(args[2]);
                    return "";
                }
                if (variable == null)
                {
                    Program.Throw(new ArgumentException("変数\"" + name + "\"は定義されていません！"));
                    return "";
                }
                return variable.GetString();
            });

            // 画像
            Add("BG", (close, args) =>
            {
                // "<BG=file>" sets the background picture, and "<%BG>" sets it to an empty name.
                if (close)
                    Memory.PictureHash[PictureKey.Background].Set("");
                else
                    Memory.PictureHash[PictureKey.Background].Set(args[1].GetString());
                return "";
            });

            // BGM
            Add("MUSIC", (close, args) =>
            {
                // "<MUSIC=file>" puts a new track in the music slot through SetAudio, which
                // disposes the previous one, and loops it; "<%MUSIC>" stops the current track.
                if (close)
                    Memory.AudioHash[AudioKey.MUSIC].Stop();
                else
                    Memory.SetAudio(AudioKey.MUSIC, new Music(args[1].GetString())).Loop();
                return "";
            });

            // 効果音
            Add("SOUND", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Each sound replaces and disposes the previous one in the SOUND slot before it
                // plays.
                Memory.SetAudio(AudioKey.SOUND, new Sound(args[1].GetString())).Play();
                return "";
            });

            // 停止
            Add("PAUSE", (close, args) =>
            {
                // "<PAUSE>" pauses the music, and "<%PAUSE>" resumes it by looping again.
                if (close)
                    Memory.AudioHash[AudioKey.MUSIC].Loop();
                else
                    Memory.AudioHash[AudioKey.MUSIC].Pause();
                return "";
            });

            // 改行時キーウェイト
            Add("K", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Wait -1 makes Calc hold, with the cursor blinking, until A is pressed.
                Memory.Wait = -1;
                return "";
            });

            // 改行時クリア
            Add("C", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Wait -2 makes Calc clear every line on the next frame and then carry on.
                Memory.Wait = -2;
                return "";
            });

            // ウェイト
            Add("W", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Wait counts frames and Calc takes one per frame, so "<W=30>" at 30 FPS holds the
                // script for about a second.
                Memory.Wait = args[1].GetInteger();
                return "";
            });

            // フェードイン
            Add("B", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Calc adds 32 to Fade each frame. From 0 it passes 255 on the eighth frame, is
                // clamped to 255 and turns round, and reaches 0 after eight more. Script reading
                // is held only while it rises.
                Memory.FadeDir = DefaultFadeSpeed;
                return "";
            });

            // 文字間
            Add("G", (close, args) =>
            {
                // Gap is extra wait frames added after every typed character; "<%G>" sets it back
                // to 0.
                Memory.Gap = close ? 0 : args[1].GetInteger();
                return "";
            });

            // 1文字削除
            Add("BS", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // "<BS>" removes one character and "<BS=n>" removes n. Each Backspace also takes
                // any change entries after the character, and on an empty line it takes the line
                // break instead.
                for (int count = (args.Length == 1) ? 1 : args[1].GetInteger(); count > 0; Memory.Backspace(), count--)
                    ;
                return "";
            });

            // 行削除
            Add("BL", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Removes whole lines from the end; Backline keeps the first line.
                for (int count = (args.Length == 1) ? 1 : args[1].GetInteger(); count > 0; Memory.Backline(), count--)
                    ;
                return "";
            });

            // 終了
            Add("QUIT", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Emptying the script stack makes Run leave its loop after this frame.
                Memory.PopTextAll();
                return "";
            });

            // 全初期化
            Add("DEFAULT", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Queued at the front, these run in reverse, one entry per frame: R first, then
                // the closing T, then ALIGN, and COLOR last. The result is white text with a black
                // shadow, left alignment, no indent and no style flags.
                CallCommand(false, "COLOR", "0xFFFFFF");
                CallCommand(false, "ALIGN", "LEFT");
                CallCommand(true, "T");
                CallCommand(false, "R");
                return "";
            });

            // 配置
            Add("ALIGN", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Only the first character of the argument, narrowed and upper-cased, picks the
                // alignment, so "LEFT", "left" and "L" are the same. 'K' shares the error branch
                // with unknown letters.
                Align a = Align.Left;
                switch (char.ToUpper(Program.Narrow(args[1].GetString()[0])))
                {
                    case 'L':
                        a = Align.Left;
                        break;
                    case 'C':
                        a = Align.Centered;
                        break;
                    case 'R':
                        a = Align.Right;
                        break;
                    case 'J':
                        a = Align.Justified;
                        break;
                    case 'K':
                    default:
                        Program.Throw(new ArgumentException("ALIGN=" + args[1].GetString() + "は出来ません！"));
                        break;
                }
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, Memory.FontBold, Memory.FontItalic, Memory.FontUnderline, Memory.FontStrikeout, Memory.TextColor, Memory.ShadowColor, a)));
                return "";
            });

            // 色付け
            Add("COLOR", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // The first colour is the text and the second the shadow; each is "0xRRGGBB",
                // WHITE or BLACK. If the shadow is not given, it is the inverse of the text
                // colour. For "<COLOR=0xFFFFFF>", args has two entries: i=0 parses FF, FF, FF to
                // white, and i=1 meets 1 >= 1 and inverts it to black with the same alpha.
                string arg = Program.Narrow(args[1].GetString());
                System.Drawing.Color[] cols = new System.Drawing.Color[2];
                for (int i = 0; i < cols.Length; i++)
                {
                    if (i >= args.Length - 1)
                        cols[i] = System.Drawing.Color.FromArgb(cols[i - 1].A, 255 - cols[i - 1].R, 255 - cols[i - 1].G, 255 - cols[i - 1].B);
                    else if (arg.StartsWith("0x"))
                    {
                        // The "0x" is cut from arg itself, then two hex digits each are read for
                        // red, green and blue; this FromArgb overload gives alpha 255.
                        arg = arg.Substring(2);
                        cols[i] = System.Drawing.Color.FromArgb(Convert.ToInt32(arg.Substring(0, 2), 16), Convert.ToInt32(arg.Substring(2, 2), 16), Convert.ToInt32(arg.Substring(4, 2), 16));
                    }
                    else if (Program.IsEqualIgnoreWidthAndCase(arg, "WHITE"))
                        cols[i] = System.Drawing.Color.White;
                    else if (Program.IsEqualIgnoreWidthAndCase(arg, "BLACK"))
                        cols[i] = System.Drawing.Color.Black;
                    // Moves arg on to the next argument; it is args[i+2] because args[0] is the
                    // command name and args[1] was read before the loop.
                    if (i + 2 < args.Length)
                        arg = Program.Narrow(args[i + 2].GetString());
                }
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, Memory.FontBold, Memory.FontItalic, Memory.FontUnderline, Memory.FontStrikeout, cols[0], cols[1], Memory.Align)));
                return "";
            });

            // リセット
            Add("R", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Clears bold, italic, underline and strikeout but keeps the font, colours and
                // alignment.
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, false, false, false, false, Memory.TextColor, Memory.ShadowColor, Memory.Align)));
                return "";
            });

            // フォント
            Add("F", (close, args) =>
            {
                // "<F>" turns bold on and "<%F>" turns it off.
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, !close, Memory.FontItalic, Memory.FontUnderline, Memory.FontStrikeout, Memory.TextColor, Memory.ShadowColor, Memory.Align)));
                // The bold, italic, underline and strikeout tags may wrap inline text: "<F=text>"
                // queues the text and then the closing form. Because both go to the front of the
                // queue, the close is pushed before the text so that it runs after it.
                if (!close && args.Length > 1)
                {
                    // The closing F queued here carries the same args, but its close flag skips
                    // this inline branch.
                    CallCommand(true, args);
                    Memory.AddReadysFirst(args[1].GetString());
                }
                return "";
            });
            // Italic here, underline and strikeout below work like F, each flipping only its own
            // style flag.
            Add("I", (close, args) =>
            {
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, Memory.FontBold, !close, Memory.FontUnderline, Memory.FontStrikeout, Memory.TextColor, Memory.ShadowColor, Memory.Align)));
                if (!close && args.Length > 1)
                {
                    CallCommand(true, args);
                    Memory.AddReadysFirst(args[1].GetString());
                }
                return "";
            });
            Add("U", (close, args) =>
            {
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, Memory.FontBold, Memory.FontItalic, !close, Memory.FontStrikeout, Memory.TextColor, Memory.ShadowColor, Memory.Align)));
                if (!close && args.Length > 1)
                {
                    CallCommand(true, args);
                    Memory.AddReadysFirst(args[1].GetString());
                }
                return "";
            });
            Add("S", (close, args) =>
            {
                Memory.AddData(new TextData(new TextChange(Memory.FontName, Memory.FontHeight, Memory.FontBold, Memory.FontItalic, Memory.FontUnderline, !close, Memory.TextColor, Memory.ShadowColor, Memory.Align)));
                if (!close && args.Length > 1)
                {
                    CallCommand(true, args);
                    Memory.AddReadysFirst(args[1].GetString());
                }
                return "";
            });

            // インデント
            Add("T", (close, args) =>
            {
                // The indent, in half-width cells, applies to lines created after this point;
                // "<T>" uses 8 and "<%T>" sets 0.
                Memory.Indent = close ? 0 : (args.Length == 1) ? DefaultIndent : args[1].GetInteger();
                return "";
            });

            // タイトル
            Add("TITLE", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Restarts from the start script on an empty stack; PushText also drops anything
                // still queued.
                Memory.PopTextAll();
                Memory.PushText(StartPath);
                return "";
            });

            // 強制ジャンプ
            Add("JUMP", (close, args) =>
            {
                // "<JUMP=path>" runs another script on top of the stack like a call, while the
                // current one keeps its read offset. "<%JUMP>" pops back to it, and LoadNowText
                // appends that tag to every script, so reaching the end of a script returns to its
                // caller.
                if (close)
                    Memory.PopText();
                else
                    Memory.PushText(args[1].GetString());
                return "";
            });

            // 一時的強制ジャンプ
            Add("CHANGE", (close, args) =>
            {
                if (close)
                    ThrowCloseNotImplementedException(args[0]);
                // Replaces the running script at the same stack depth, so its end returns to the
                // caller of the replaced script.
                Memory.PopText();
                Memory.PushText(args[1].GetString());
                return "";
            });
        }

        /// <summary>
        /// Milliseconds since system start as an int, used for frame timing.
        /// </summary>
        private int TickCount
        { get { return System.Environment.TickCount; } }
        public System.Windows.Forms.Form Form
        { get { return Program.Window; } }
        public int FPS { get; set; }
        /// <summary>
        /// Setting Width or Height resizes the form's client area and re-centres the window; the
        /// constructor uses this to size the window and the back buffer together.
        /// </summary>
        public int Width
        {
            get { return Form.ClientSize.Width; }
            set { Form.ClientSize = new System.Drawing.Size(value, Form.ClientSize.Height); Program.CenterWindowToScreen(); }
        }
        public int Height
        {
            get { return Form.ClientSize.Height; }
            set { Form.ClientSize = new System.Drawing.Size(Form.ClientSize.Width, value); Program.CenterWindowToScreen(); }
        }
        /// <summary>
        /// Off-screen bitmap that Draw renders into; Run then copies it to the window in one call.
        /// </summary>
        public System.Drawing.Bitmap BackBuffer { get; private set; }
        /// <summary>
        /// CursorTime counts frames modulo CursorTimeLimit, giving 0 to 99, and drives the cursor
        /// blink in Draw.
        /// </summary>
        public int CursorTimeLimit { get; private set; }
        public int CursorTime { get; private set; }
        /// <summary>
        /// Delay counts the frames run since the loop last had idle time. It is reset whenever a
        /// frame finishes early and is shown in the title in test mode.
        /// </summary>
        public int Delay { get; set; }
        public string StartPath { get; set; }
        public string SavePath { get; set; }
        /// <summary>
        /// True between "&lt;!&gt;" and "&lt;%!&gt;"; meanwhile Calc swallows every other entry.
        /// </summary>
        public bool IsComment { get; private set; }
        public bool TestMode { get; private set; }
        public MemoryData Memory { get; private set; }
        /// <summary>
        /// Logical buttons that Run sets from the keyboard each frame: arrows, Z as A, X as B, A as
        /// Select, S as Start, and Alt with Enter for full screen.
        /// </summary>
        public InputState InputLeft { get; private set; }
        public InputState InputUp { get; private set; }
        public InputState InputRight { get; private set; }
        public InputState InputDown { get; private set; }
        public InputState InputA { get; private set; }
        public InputState InputB { get; private set; }
        public InputState InputSelect { get; private set; }
        public InputState InputStart { get; private set; }
        public InputState InputFullscreen { get; private set; }

        /// <summary>
        /// Characters skipped inside a tag outside quotes, including the full-width space.
        /// </summary>
        private readonly List<char> IgnoreCharList = new List<char>(new char[] { ' ', '　', '\t', '\r', '\n' });
        /// <summary>
        /// Prefixes split off as their own command name, so "&lt;$name&gt;" is the command "$" with
        /// the argument "name".
        /// </summary>
        private readonly List<char> SignCharList = new List<char>(new char[] { '!', '$', '?' });
        /// <summary>
        /// Opening brackets that may not end a line; when the line is full, Calc moves one to the
        /// start of the next line.
        /// </summary>
        private readonly List<char> TailBannedCharList = new List<char>("“〝‘([{<「『［〔【〈《（｛＜≪".ToCharArray());
        /// <summary>
        /// Closing punctuation that may not start a line; Calc hangs one on the end of the previous
        /// line instead.
        /// </summary>
        private readonly List<char> HeadBannedCharList = new List<char>("\"!%)+-;:}]>?,.，．！”〟％’′＋ー～；：？、。゜゛」』］〕】〉》）｝＞≫".ToCharArray());
        /// <summary>
        /// Punctuation after which typing pauses for WaitCharWait frames.
        /// </summary>
        private readonly List<char> WaitCharList = new List<char>(",.、。，．…".ToCharArray());
        /// <summary>
        /// The nested assignments size the window first, and the back buffer is created at the same
        /// size. The rest sets 30 frames per second and a 100-frame cursor cycle, and creates fresh
        /// play state and the command table.
        /// </summary>
        public SAGM(int width, int height)
        {
            CursorTimeLimit = 100;
            CursorTime = 0;
            BackBuffer = new System.Drawing.Bitmap(Width = width, Height = height);
            Memory = new MemoryData();
            MakeCommandHash();
            FPS = 30;
            Delay = 0;
            InputLeft = new InputState();
            InputUp = new InputState();
            InputRight = new InputState();
            InputDown = new InputState();
            InputA = new InputState();
            InputB = new InputState();
            InputSelect = new InputState();
            InputStart = new InputState();
            InputFullscreen = new InputState();
        }
        /// <summary>
        /// A running script: Name is the path given to PushText, and Current is the offset of the
        /// next character to read in its loaded text.
        /// </summary>
        public class SAGMText : ReadableWritable
        {
            public string Name;
            public int Current;
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref Name);
                fl.ReadWrite(ref Current);
            }
            public SAGMText(string name)
            {
                Name = name;
                Current = 0;
            }
            public SAGMText()
            { Name = ""; Current = 0; }
        }
        /// <summary>
        /// A reading drawn above a character; Length is the length of the base text it was given
        /// for.
        /// </summary>
        public class TextRuby : ReadableWritable
        {
            public int Length;
            public string Text;
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref Length);
                fl.ReadWrite(ref Text);
            }
            public TextRuby(int length, string text)
            {
                Length = length;
                Text = text;
            }
            public TextRuby()
            { Length = 0; Text = null; }
        }
        /// <summary>
        /// Entry of the ready queue. It is either a character to type (Character not '\0',
        /// optionally with ruby) or a command (Character '\0', Args[0] the name, Close set for the
        /// '%' form).
        /// </summary>
        public class TextDataReady : ReadableWritable
        {
            public char Character;
            public bool Close;
            public TextRuby Ruby;

            public Variable[] Args;

            /// <summary>
            /// Ruby and Args have no fixed size, so a presence flag and a count are written before
            /// them; reading and writing must keep this order for saves to load.
            /// </summary>
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref Character);
                fl.ReadWrite(ref Close);
                if (fl.IsRead)
                {
                    if (fl.Read<bool>())
                        Ruby = fl.ReadNew<TextRuby>();
                    Args = new Variable[fl.Read<int>()];
                    for (int argc = 0; argc < Args.Length; argc++)
                        Args[argc] = Variable.Read(fl);
                }
                else
                {
                    fl.Write(Ruby != null);
                    if (Ruby != null)
                        fl.Write(Ruby);
                    fl.Write(Args.Length);
                    for (int argc = 0; argc < Args.Length; argc++)
                        Variable.Write(fl, Args[argc]);
                }
            }
            public TextDataReady(bool close, Variable[] args)
            { Character = '\0'; Close = close; Ruby = null; Args = args; }
            public TextDataReady(char character, TextRuby ruby)
            { Character = character; Close = false; Ruby = ruby; Args = new Variable[0]; }
            public TextDataReady(char character)
            { Character = character; Close = false; Ruby = null; Args = new Variable[0]; }
            public TextDataReady()
            : this('\0') { }
        }
        public enum Align { Left, Centered, Right, Justified }
        /// <summary>
        /// Snapshot of every text setting at one point of a line. Draw applies all of it, so each
        /// change entry also carries the settings that did not change.
        /// </summary>
        public class TextChange : ReadableWritable
        {
            public string Name;
            public int Height;
            public bool Bold;
            public bool Italic;
            public bool Underline;
            public bool Strikeout;

            public System.Drawing.Color TextColor;
            public System.Drawing.Color ShadowColor;

            public Align Align;
            /// <summary>
            /// The colours are stored as ARGB ints after the alignment, in the same order for
            /// reading and writing.
            /// </summary>
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref Name);
                fl.ReadWrite(ref Height);
                fl.ReadWrite(ref Bold);
                fl.ReadWrite(ref Italic);
                fl.ReadWrite(ref Underline);
                fl.ReadWrite(ref Strikeout);
                fl.ReadWrite(ref Align);
                if (fl.IsRead)
                {
                    TextColor = System.Drawing.Color.FromArgb(fl.Read<int>());
                    ShadowColor = System.Drawing.Color.FromArgb(fl.Read<int>());
                }
                else
                {
                    fl.Write(TextColor.ToArgb());
                    fl.Write(ShadowColor.ToArgb());
                }
            }
            public TextChange(string name, int height, bool bold, bool italic, bool underline, bool strikeout, System.Drawing.Color text, System.Drawing.Color shadow, Align align)
            {
                Name = name;
                Height = height;
                Bold = bold;
                Italic = italic;
                Underline = underline;
                Strikeout = strikeout;
                TextColor = text;
                ShadowColor = shadow;
                Align = align;
            }
            public TextChange()
            { }
        }
        /// <summary>
        /// Entry of a laid-out line. It is either a character with its width in half-width units
        /// (ByteLength) and optional ruby, or a settings change with ByteLength 0 and Character
        /// '\0'.
        /// </summary>
        public class TextData : ReadableWritable
        {
            public byte ByteLength;
            public char Character;

            public TextRuby Ruby;
            public TextChange Change;
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref ByteLength);
                fl.ReadWrite(ref Character);
                if (fl.IsRead)
                {
                    if (fl.Read<bool>())
                        Ruby = fl.ReadNew<TextRuby>();
                    if (fl.Read<bool>())
                        Change = fl.ReadNew<TextChange>();
                }
                else
                {
                    fl.Write(Ruby != null);
                    if (Ruby != null)
                        fl.Write(Ruby);
                    fl.Write(Change != null);
                    if (Change != null)
                        fl.Write(Change);
                }
            }
            public TextData(byte length, char character, TextRuby ruby)
            {
                ByteLength = length;
                Character = character;
                Change = null;
                Ruby = ruby;
            }
            public TextData(byte length, char character)
            {
                ByteLength = length;
                Character = character;
                Change = null;
                Ruby = null;
            }
            public TextData(TextChange change)
            {
                ByteLength = 0;
                Character = '\0';
                Change = change;
                Ruby = null;
            }
            public TextData()
               : this(0, '\0') { }
        }
        public class TextDataLine : ReadableWritable
        {
            public List<TextData> DataList;
            public int Indent;

            /// <summary>
            /// Sums ByteLength over the line; change entries add 0, so the result is the width in
            /// half-width units.
            /// </summary>
            public int GetByteLength()
            {
                int byteLength = 0;
                foreach (TextData data in DataList)
                    byteLength += data.ByteLength;
                return byteLength;
            }
            public override void ReadWrite(FileLiterater fl)
            {
                fl.ReadWrite(ref Indent);
                fl.ReadWriteCollectionNew(DataList);
            }
            public TextDataLine(int indent)
            {
                Indent = indent;
                DataList = new List<TextData>();
            }
            public TextDataLine()
                : this(0) { }
        }
        /// <summary>
        /// Holds the play state in three linked lists used as deques. The script stack has the
        /// running script at the front, the laid-out lines have the current line at the back, and
        /// the ready queue is popped from the front. Variables, text settings, fonts, pictures and
        /// audio sit beside them, and the instance disposes the fonts, pictures and audio it holds.
        /// </summary>
        public class MemoryData : ReadableWritable, IDisposable
        {
            private LinkedList<SAGMText> TextDeque;
            private LinkedList<TextDataLine> LineDeque;
            private LinkedList<TextDataReady> ReadyDeque;

            public List<Variable> VariableList;

            public int Indent;
            public Align Align;
            public Effect Effect;
            public int EffectTime;
            public int Fade;
            public int FadeDir;
            public int Wait;
            public int Gap;
            public int TextLeft;
            public int TextTop;
            public int TextCols;
            public int TextRows;
            public System.Drawing.Color TextColor;
            public System.Drawing.Color ShadowColor;
            public System.Drawing.Color FadeColor;

            public List<string> ReplyList;
            /// <summary>
            /// The running script is the first node, so this is only valid while TextCount is above
            /// 0.
            /// </summary>
            public SAGMText NowSAGMText
            { get { return TextDeque.First.Value; } }
            public int NowCurrent
            { get { return NowSAGMText.Current; } set { NowSAGMText.Current = value; } }
            /// <summary>
            /// Loaded text of the running script with "&lt;%JUMP&gt;" appended; it is not saved but
            /// reloaded from the script name on load.
            /// </summary>
            public string NowText { get; internal set; }
            public System.Drawing.Font Font { get; private set; }
            public System.Drawing.Font RubyFont { get; private set; }
            public Dictionary<PictureKey, Picture> PictureHash { get; private set; }
            public Dictionary<AudioKey, Audio> AudioHash { get; private set; }

            /// <summary>
            /// Ruby is half the main height, and each width is half its height, the size of one
            /// half-width cell. With the default 32 px font a cell is 16 px wide and the ruby is 16
            /// px high.
            /// </summary>
            public int RubyFontHeight { get; private set; }
            public int RubyFontWidth
            { get { return RubyFontHeight / 2; } }
            public int FontHeight { get; private set; }
            public int FontWidth
            { get { return FontHeight / 2; } }
            /// <summary>
            /// Each setter rebuilds both fonts through ChangeFont with one value changed.
            /// </summary>
            public string FontName
            {
                get { return Font.Name; }
                set { ChangeFont(value, Font.Height, Font.Bold, Font.Italic, Font.Underline, Font.Strikeout); }
            }
            public float FontSize
            {
                get { return Font.Size; }
                set { ChangeFont(Font.Name, (int)value, Font.Bold, Font.Italic, Font.Underline, Font.Strikeout); }
            }
            public bool FontBold
            {
                get { return Font.Bold; }
                set { ChangeFont(Font.Name, Font.Height, value, Font.Italic, Font.Underline, Font.Strikeout); }
            }
            public bool FontItalic
            {
                get { return Font.Italic; }
                set { ChangeFont(Font.Name, Font.Height, Font.Bold, value, Font.Underline, Font.Strikeout); }
            }
            public bool FontUnderline
            {
                get { return Font.Underline; }
                set { ChangeFont(Font.Name, Font.Height, Font.Bold, Font.Italic, value, Font.Strikeout); }
            }
            public bool FontStrikeout
            {
                get { return Font.Strikeout; }
                set { ChangeFont(Font.Name, Font.Height, Font.Bold, Font.Italic, Font.Underline, value); }
            }

            /// <summary>
            /// A line is the ruby band plus the main font: 16 + 32 = 48 px by default.
            /// </summary>
            public int LineHeight
            { get { return RubyFontHeight + FontHeight; } }

            public override void ReadWrite(FileLiterater fl)
            {
                // Loading first disposes the fonts, pictures and audio owned by this instance, and
                // makes the fonts again from the saved values.
                if (fl.IsRead)
                    Dispose();
                // The field order from here on is the save format; a read must consume exactly
                // what a write produced, in the same order.
                fl.ReadWriteCollectionNew(TextDeque);
                fl.ReadWriteCollectionNew(LineDeque);
                fl.ReadWriteCollectionNew(ReadyDeque);
                fl.ReadWrite(ref Indent);
                fl.ReadWrite(ref Align);
                fl.ReadWrite(ref Effect);
                fl.ReadWrite(ref EffectTime);
                fl.ReadWrite(ref Fade);
                fl.ReadWrite(ref FadeDir);
                fl.ReadWrite(ref Wait);
                fl.ReadWrite(ref Gap);
                fl.ReadWrite(ref TextLeft);
                fl.ReadWrite(ref TextTop);
                fl.ReadWrite(ref TextCols);
                fl.ReadWrite(ref TextRows);
                fl.ReadWriteCollection(ReplyList);
                fl.ReadWriteHash(PictureHash);
                fl.ReadWriteHash(AudioHash);
                if (fl.IsRead)
                {
                    TextColor = System.Drawing.Color.FromArgb(fl.Read<int>());
                    ShadowColor = System.Drawing.Color.FromArgb(fl.Read<int>());
                    FadeColor = System.Drawing.Color.FromArgb(fl.Read<int>());
                    // NowText is not stored, so the running script's text is reloaded from its
                    // name, while Current came back with the script stack.
                    LoadNowText(NowSAGMText.Name);
                    // C# evaluates arguments left to right, so the six reads take the name, the
                    // height and the four style flags in the order they were written.
                    ChangeFont(fl.Read<string>(), fl.Read<int>(), fl.Read<bool>(), fl.Read<bool>(), fl.Read<bool>(), fl.Read<bool>());
                    VariableList.Clear();
                    // A count is read first, then that many variables.
                    for (int count = fl.Read<int>(); count > 0; VariableList.Add(Variable.Read(fl)), count--)
                        ;
                }
                else
                {
                    fl.Write(TextColor.ToArgb());
                    fl.Write(ShadowColor.ToArgb());
                    fl.Write(FadeColor.ToArgb());
                    fl.Write(FontName);
                    fl.Write(FontHeight);
                    fl.Write(FontBold);
                    fl.Write(FontItalic);
                    fl.Write(FontUnderline);
                    fl.Write(FontStrikeout);
                    fl.Write(VariableList.Count);
                    foreach (Variable variable in VariableList)
                        Variable.Write(fl, variable);
                }
            }
            /// <summary>
            /// ChangeFont must run before ClearLines, which copies the font settings into the first
            /// change entry. Every PictureKey gets an empty Picture, while AudioHash starts empty
            /// and fills through SetAudio.
            /// </summary>
            public MemoryData()
            {
                TextDeque = new LinkedList<SAGMText>();
                VariableList = new List<Variable>();
                ReplyList = new List<string>();
                ReadyDeque = new LinkedList<TextDataReady>();
                PictureHash = new Dictionary<PictureKey, Picture>();
                foreach (PictureKey key in Enum.GetValues(typeof(PictureKey)))
                    PictureHash.Add(key, new Picture());
                AudioHash = new Dictionary<AudioKey, Audio>();
                TextColor = System.Drawing.Color.White;
                ShadowColor = System.Drawing.Color.Black;
                FadeColor = System.Drawing.Color.Black;
                TextLeft = DefaultTextLeft;
                TextTop = DefaultTextTop;
                TextCols = DefaultTextCols;
                TextRows = DefaultTextRows;
                ChangeFont(DefaultFontName, DefaultFontSize, false, false, false, false);
                LineDeque = new LinkedList<TextDataLine>();
                ClearLines();
            }
            /// <summary>
            /// ReadWrite also calls this before loading, to release the current fonts, pictures and
            /// audio.
            /// </summary>
            public void Dispose()
            {
                Font.Dispose();
                RubyFont.Dispose();
                foreach (Picture picture in PictureHash.Values)
                    picture.Dispose();
                foreach (Audio audio in AudioHash.Values)
                    audio.Dispose();
            }
            /// <summary>
            /// A new audio in an occupied slot disposes the old one first. The new one is returned
            /// so the caller can start it in the same expression.
            /// </summary>
            public Audio SetAudio(AudioKey key, Audio audio)
            {
                if (AudioHash.ContainsKey(key))
                {
                    AudioHash[key].Dispose();
                    AudioHash[key] = audio;
                }
                else
                    AudioHash.Add(key, audio);
                return audio;
            }
            /// <summary>
            /// Both fonts are rebuilt in pixel units after the old ones are disposed. The ruby font
            /// takes the same family and style at half the height with integer division, so 33
            /// gives 16.
            /// </summary>
            public void ChangeFont(string name, int height, bool bold, bool italic, bool underline, bool strikeout)
            {
                if (Font != null)
                    Font.Dispose();
                if (RubyFont != null)
                    RubyFont.Dispose();
                Font = new System.Drawing.Font(name, FontHeight = height, ((bold ? System.Drawing.FontStyle.Bold : 0) | (italic ? System.Drawing.FontStyle.Italic : 0) | (underline ? System.Drawing.FontStyle.Underline : 0) | (strikeout ? System.Drawing.FontStyle.Strikeout : 0)), System.Drawing.GraphicsUnit.Pixel);
                RubyFont = new System.Drawing.Font(Font.FontFamily, RubyFontHeight = height / 2, Font.Style, System.Drawing.GraphicsUnit.Pixel);
            }
            /// <summary>
            /// Appending "&lt;%JUMP&gt;" makes reaching the end of any script pop it off the stack.
            /// </summary>
            public void LoadNowText(string name)
            { NowText = Program.Manager.LoadText(name) + "<%JUMP>"; }
            public IEnumerator<TextDataLine> GetLineEnumerator()
            {
                foreach (TextDataLine line in LineDeque)
                    yield return line;
            }
            public int LineCount
            { get { return LineDeque.Count; } }
            public void AddLine(TextDataLine line)
            { LineDeque.AddLast(line); }
            /// <summary>
            /// Leaves one empty line at the current indent whose first entry records the settings
            /// in force, so Draw starts each page with the right font and colours.
            /// </summary>
            public void ClearLines()
            {
                LineDeque.Clear();
                AddLine(new TextDataLine(Indent));
                AddData(new TextData(new TextChange(FontName, FontHeight, FontBold, FontItalic, FontUnderline, FontStrikeout, TextColor, ShadowColor, Align)));
            }
            public TextDataLine DataLine
            { get { return LineDeque.Last.Value; } }
            public List<TextData> DataList
            { get { return DataLine.DataList; } }
            public void AddData(TextData data)
            { DataList.Add(data); }
            /// <summary>
            /// A change entry is not a character, so after removing one the method recurses until a
            /// character goes or the line is empty; on an empty line it removes the line. Example:
            /// [change, 'a', 'b', change] loses the last change and 'b'.
            /// </summary>
            public void Backspace()
            {
                if (DataList.Count > 0)
                {
                    bool error = false;
                    if (DataList[DataList.Count - 1].Character == '\0')
                        error = true;
                    DataList.RemoveAt(DataList.Count - 1);
                    if (error)
                        Backspace();
                }
                else
                    Backline();
            }
            /// <summary>
            /// Keeps at least one line, so DataLine has a line to return.
            /// </summary>
            public void Backline()
            { if (LineCount > 1) LineDeque.RemoveLast(); }
            public int ReadyCount
            { get { return ReadyDeque.Count; } }
            /// <summary>
            /// LinkedList.First is null on an empty queue, so callers check ReadyCount before
            /// popping.
            /// </summary>
            public TextDataReady PopReady()
            {
                TextDataReady ready = ReadyDeque.First.Value;
                ReadyDeque.RemoveFirst();
                return ready;
            }
            public void AddReady(TextDataReady ready)
            { ReadyDeque.AddLast(ready); }
            public void AddReadyFirst(TextDataReady ready)
            { ReadyDeque.AddFirst(ready); }
            public void AddReadys(string sz)
            {
                foreach (char cr in sz)
                    ReadyDeque.AddLast(new TextDataReady(cr));
            }
            /// <summary>
            /// The string is added to the front in reverse, so it comes out in its own order ahead
            /// of whatever was already queued.
            /// </summary>
            public void AddReadysFirst(string sz)
            {
                foreach (char cr in Microsoft.VisualBasic.Strings.StrReverse(sz))
                    ReadyDeque.AddFirst(new TextDataReady(cr));
            }
            public int TextCount
            { get { return TextDeque.Count; } }
            /// <summary>
            /// Queued entries of the previous script are dropped, and the new script reads from
            /// offset 0.
            /// </summary>
            public void PushText(string path)
            {
                ReadyDeque.Clear();
                TextDeque.AddFirst(new SAGMText(path));
                LoadNowText(NowSAGMText.Name);
            }
            public void PopText()
            {
                // The script now on top goes on from its saved offset in its own text.
                TextDeque.RemoveFirst();
                if (TextDeque.Count > 0)
                    LoadNowText(NowSAGMText.Name);
            }
            public void PopTextAll()
            { TextDeque.Clear(); }
        }
        /// <summary>
        /// Reads a tag after its '&lt;' up to the matching '&gt;' and queues it at the back of the
        /// ready queue. A nested '&lt;' is parsed by a recursive call, so the inner tag is queued,
        /// and later run, before the outer one. Text between '#' marks is kept as written, spaces
        /// and syntax characters included. Each '=' or '&gt;' ends one argument: the first becomes
        /// the command name, and later ones become integers when they parse and strings otherwise.
        /// </summary>
        private void AnalyzeCommand()
        {
            StringBuilder printBuilder = new StringBuilder();
            List<Variable> args = new List<Variable>();
            byte byteLength = 0;
            bool close = false;
            bool isString = false;
            while (true)
            {
                char chr = Memory.NowText[Memory.NowCurrent++];
                char narrowedChr = Program.Narrow(chr);
                if (narrowedChr == CharString)
                {
                    isString = !isString;
                    // byteLength marks that the argument was quoted and remembers the width of the
                    // hash mark used; a later quoted argument clears it.
                    byteLength = Program.GetLengthAsByte(chr);
                }
                else if (isString)
                    printBuilder.Append(chr);
                else if (IgnoreCharList.Contains(narrowedChr))
                    continue;
                else if (narrowedChr == CharBegin)
                    AnalyzeCommand();
                else if (narrowedChr == CharSeparator || narrowedChr == CharEnd)
                {
                    Variable vbl;
                    if (args.Count == 0)
                    {
                        // A quoted first token is plain text: the command name becomes "" and the
                        // text its argument. An empty quote stands for the hash mark itself:
                        // half-width when the mark measured one unit, full-width otherwise. So
                        // "<##>" types '#'.
                        if (byteLength > 0)
                        {
                            args.Add(new VariableOfString(""));
                            if (printBuilder.Length == 0)
                                vbl = new VariableOfString((byteLength == 1) ? "#" : "＃");
                            else
                                vbl = new VariableOfString(printBuilder.ToString());
                        }
                        else
                        {
                            if (printBuilder.Length > 0)
                            {
                                char commandHead = Program.Narrow(printBuilder[0]);
                                // A leading '%' marks the closing form. The sign test looks at the
                                // character before that removal, so "<%!>" stays the command "!"
                                // with close set, while "<$x>" splits into "$" and "x".
                                if (commandHead == CharClose)
                                {
                                    close = true;
                                    printBuilder.Remove(0, 1);
                                }
                                if (SignCharList.Contains(commandHead))
                                {
                                    args.Add(new VariableOfString(commandHead.ToString()));
                                    printBuilder.Remove(0, 1);
                                }
                            }
                            vbl = new VariableOfString(printBuilder.ToString());
                        }
                    }
                    else if (byteLength > 0)
                    {
                        vbl = new VariableOfString(printBuilder.ToString());
                        byteLength = 0;
                    }
                    else
                    {
                        // A number is tried as written and then after Program.Narrow; text that
                        // parses neither way stays a string, such as a file name.
                        try { vbl = new VariableOfInteger(int.Parse(printBuilder.ToString())); }
                        catch
                        {
                            try { vbl = new VariableOfInteger(int.Parse(Program.Narrow(printBuilder.ToString()))); }
                            catch { vbl = new VariableOfString(printBuilder.ToString()); }
                        }
                    }
                    args.Add(vbl);
                    printBuilder = new StringBuilder();
                    // Only '>' ends the tag; '=' starts the next argument.
                    if (narrowedChr == CharEnd)
                        break;
                }
                else
                    printBuilder.Append(chr);
            }
            Memory.AddReady(new TextDataReady(close, args.ToArray()));
        }
        private void ReadCharacter()
        {
            char chr = Memory.NowText[Memory.NowCurrent++];
            // Outside a comment, one script character is read per frame, and only once the ready
            // queue is empty, so reading never runs ahead of the output. A tag is fully parsed
            // at once. A run of consecutive hash marks outside a tag is skipped, and the
            // character after the run is consumed with it.
            if (Program.IsEqualIgnoreWidthAndCase(chr, CharBegin))
                AnalyzeCommand();
            else if (Program.IsEqualIgnoreWidthAndCase(chr, CharString))
                while (Program.IsEqualIgnoreWidthAndCase(Memory.NowText[Memory.NowCurrent++], CharString))
                    ;
            else
                Memory.AddReady(new TextDataReady(chr));
        }
        /// <summary>
        /// Advances one frame: cursor blink, fade and waits first, then at most one new script
        /// character read, then one queued entry handled outside comments. A command's returned
        /// text goes back to the front of the queue. A character is laid out into the current line
        /// with wrapping and line-break rules.
        /// </summary>
        private void Calc()
        {
            if ((CursorTime = (CursorTime + 1) % CursorTimeLimit) == 0)
                CursorTime = 0;
            // While InputSelect reports Always, only the cursor timer advances, and Draw shows the
            // background alone.
            if (InputSelect.Always)
                return;
            // While the fade rises the frame ends here; on the frame it turns round, and while it
            // falls, the script goes on.
            if (Memory.FadeDir != 0)
            {
                Memory.Fade += Memory.FadeDir;
                if (Memory.FadeDir < 0)
                {
                    if (Memory.Fade < 0)
                        Memory.Fade = Memory.FadeDir = 0;
                }
                else if (Memory.Fade > 255)
                {
                    Memory.Fade = 255;
                    Memory.FadeDir *= -1;
                }
                if (Memory.FadeDir > 0)
                    return;
            }
            // A positive Wait is a number of frames to skip, one per call.
            if (Memory.Wait > 0)
            {
                Memory.Wait--;
                return;
            }
            else if (Memory.Wait < 0)
            {
                // An A press moves -1 to 0, which resumes the script. It moves -3 to -2, which
                // then clears on the next frame. At a full page "K" is queued to run before "C",
                // so the page waits for a key and then clears.
                if ((Memory.Wait == -1 || Memory.Wait == -3) && InputA.Once)
                {
                    Memory.Wait++;
                    return;
                }
                else if (Memory.Wait == -2)
                { Memory.ClearLines(); Memory.Wait += 2; }
                return;
            }
            // A new script character is read only when the queue is empty and the offset is still
            // inside the text.
            if (Memory.ReadyCount == 0 && Memory.NowCurrent < Memory.NowText.Length)
                ReadCharacter();
            if (Memory.ReadyCount == 0)
                return;
            TextDataReady tdr;
            do
            {
                tdr = Memory.PopReady();
                if (tdr.Character == '\0') {
                    // Names are narrowed before lookup; a name with no entry in CommandHash makes
                    // the dictionary indexer throw KeyNotFoundException.
                    string command = Program.Narrow(tdr.Args[0].GetString());
                    // While a comment is open, every command is swallowed except the closing
                    // comment tag. The loop keeps popping entries until the comment ends, reading
                    // on through the script when the queue runs dry, so commented-out text costs
                    // no frames.
                    if (!IsComment || ((tdr.Character == '\0') && tdr.Close && command == CommandComment))
                        Memory.AddReadysFirst(CommandHash[command](tdr.Close, tdr.Args));
                }
                else if (!IsComment)
                {
                    char chr = tdr.Character;
                    // A pause character replaces any pending wait with WaitCharWait, and Gap is
                    // added for every character; with Gap 2 a comma waits 7 frames and a letter 2.
                    if (WaitCharList.Contains(chr))
                        Memory.Wait = WaitCharWait;
                    Memory.Wait += Memory.Gap;
                    byte byteLength = Program.GetLengthAsByte(chr);
                    // lineLength is the line's width before this character, in half-width units.
                    int lineLength = Memory.DataLine.GetByteLength();
                    // Runs once for a plain character, or a second time when the character turns
                    // into a line break with chr set to '\n'.
                    do
                    {
                        if (chr == '\n')
                        {
                            // A line break on an empty first line is dropped. When the page
                            // already has TextRows lines, the break is consumed and the page waits
                            // for A and then clears, so the next character starts a fresh page.
                            if (Memory.LineCount > 1 || lineLength > 0)
                                if (Memory.LineCount >= Memory.TextRows)
                                {
                                    CallCommandImmediately(false, "C");
                                    CallCommandImmediately(false, "K");
                                    break;
                                }
                                else
                                    Memory.AddLine(new TextDataLine(Memory.Indent));
                        }
                        else if (lineLength == 0 && HeadBannedCharList.Contains(chr))
                        {
                            // Backspace removes the new empty line, so the character joins the end
                            // of the previous line, and a new line is opened after it.
                            Memory.Backspace();
                            Memory.AddData(new TextData(byteLength, chr));
                            Memory.AddLine(new TextDataLine(Memory.Indent));
                        }
                        else if ((lineLength + Memory.Indent) >= Memory.TextCols && TailBannedCharList.Contains(chr))
                        {
                            // The bracket goes back to the front of the queue behind a line break,
                            // so it is typed at the start of the next line on the next frame.
                            Memory.AddReadyFirst(new TextDataReady(chr));
                            chr = '\n';
                            continue;
                        }
                        else
                        {
                            Memory.AddData((tdr.Ruby == null) ? new TextData(byteLength, chr) : new TextData(byteLength, chr, tdr.Ruby));
                            // The check uses the width before this character, so a line breaks
                            // after the character that finds it already at TextCols. With TextCols
                            // 34 and indent 0, a line of 34 half-width units takes one more
                            // character before the break.
                            if ((lineLength + Memory.Indent) >= Memory.TextCols)
                            {
                                chr = '\n';
                                continue;
                            }
                        }
                        break;
                    } while (true);
                }
                while (IsComment && Memory.ReadyCount == 0 && Memory.NowCurrent < Memory.NowText.Length)
                    ReadCharacter();
            } while (IsComment && Memory.ReadyCount > 0);
        }
        /// <summary>
        /// Paints one frame: the background, then every text line through GDI with a one-pixel
        /// shadow, then the blinking cursor while Wait is negative, and last the fade overlay.
        /// Change entries are applied as they are met, which also updates Memory's font, alignment
        /// and colours.
        /// </summary>
        private void Draw(System.Drawing.Graphics g)
        {
            DrawPicture(g, Memory.PictureHash[PictureKey.Background]);
            if (InputSelect.Always)
                return;
            using (System.Drawing.SolidBrush sb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(Memory.Fade, Memory.FadeColor)))
            {
                // indent counts half-width cells from TextLeft; after the loops it holds the end
                // of the last line, where the cursor goes.
                int indent = 0;
                int line = -1;
                // Both start white, but ClearLines puts a change entry at the front of the first
                // line, which sets them before the first character there.
                int textColor = System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.White);
                int shadowColor = System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.White);
                // Text is drawn on the back buffer's device context; GDI+ calls on g cannot be
                // made until ReleaseHdc.
                IntPtr hdc = g.GetHdc();
                // ToHfont creates a new GDI handle each time. The handle first selected out is
                // kept in oldObject and put back at the end. Every later swap deletes the handle
                // it selects out, and the final swap deletes the last one made.
                IntPtr oldObject = SelectObject(hdc, Memory.Font.ToHfont());
                SetBkMode(hdc, TRANSPARENT);
                IEnumerator<TextDataLine> lines = Memory.GetLineEnumerator();
                while (lines.MoveNext())
                {
                    TextDataLine textLine = lines.Current;
                    // A line takes the alignment in force at its first character. Its free
                    // half-width cells go before it for Right, half of them for Centered, and
                    // are shared between the gaps of its characters for Justified.
                    Align align = Memory.Align;
                    int chars = 0;
                    int gap = 0;
                    foreach (TextData data in textLine.DataList)
                        if (data.Change == null)
                            chars++;
                        else if (chars == 0)
                            align = data.Change.Align;
                    // With TextCols 34, indent 0 and 24 half-width units of text, free is 10:
                    // Right starts at cell 10 and Centered at cell 5.
                    int free = Memory.TextCols - textLine.Indent - textLine.GetByteLength();
                    indent = textLine.Indent + ((align == Align.Right) ? free : (align == Align.Centered) ? free / 2 : 0);
                    // y is the top of the main glyphs below a ruby band; the defaults give 16 px
                    // for the first line and 64 px for the second.
                    int y = ++line * Memory.LineHeight + Memory.RubyFontHeight + Memory.TextTop;
                    foreach (TextData data in textLine.DataList)
                    {
                        // Cells become pixels at FontWidth each; cell 5 is 80 px right of TextLeft
                        // with the default font.
                        int x = indent * Memory.FontWidth + Memory.TextLeft;
                        if (data.Ruby != null)
                        {
                            // The reading is drawn at the character's x, RubyFontHeight above it,
                            // and the main font is then selected again.
                            DeleteObject(SelectObject(hdc, Memory.RubyFont.ToHfont()));
                            DrawShadowString(hdc, data.Ruby.Text, textColor, shadowColor, x, y - Memory.RubyFontHeight);
                            DeleteObject(SelectObject(hdc, Memory.Font.ToHfont()));
                        }
                        if (data.Change != null)
                        {
                            // Applying the change writes font, alignment and colours back into
                            // Memory, where later command tags copy them from.
                            Memory.ChangeFont(data.Change.Name, data.Change.Height, data.Change.Bold, data.Change.Italic, data.Change.Underline, data.Change.Strikeout);
                            Memory.Align = data.Change.Align;
                            textColor = System.Drawing.ColorTranslator.ToWin32(Memory.TextColor = data.Change.TextColor);
                            shadowColor = System.Drawing.ColorTranslator.ToWin32(Memory.ShadowColor = data.Change.ShadowColor);
                            DeleteObject(SelectObject(hdc, Memory.Font.ToHfont()));
                        }
                        else
                        {
                            DrawShadowString(hdc, data.Character + "", textColor, shadowColor, x, y);
                            indent += data.ByteLength;
                            // The extra cells are the difference of cumulative shares, so the gaps
                            // add up to free exactly. With free 5 and 4 characters the gaps get
                            // 5/3-0=1, 10/3-5/3=2 and 15/3-10/3=2; no gap follows the last
                            // character.
                            if (align == Align.Justified && ++gap < chars)
                                indent += free * gap / (chars - 1) - free * (gap - 1) / (chars - 1);
                        }
                    }
                }
                // CursorTime / 4 % 2 alternates every four frames between the triangle and a
                // full-width space, drawn where the last line ends.
                if (Memory.Wait < 0)
                    DrawShadowString(hdc, (CursorTime / 4 % 2 == 0) ? "▽" : "　", textColor, shadowColor, indent * Memory.FontWidth + Memory.TextLeft, line * Memory.LineHeight + Memory.RubyFontHeight + Memory.TextTop);
                DeleteObject(SelectObject(hdc, oldObject));
                g.ReleaseHdc();
                // The overlay is drawn with GDI+ after the device context is released, in
                // FadeColor at alpha Fade.
                if (Memory.Fade > 0)
                    g.FillRectangle(sb, Form.ClientRectangle);
            }
        }
        /// <summary>
        /// Draws the string twice: in the shadow colour one pixel right and down, then in the text
        /// colour on top. Colours are Win32 values from ColorTranslator.ToWin32.
        /// </summary>
        public void DrawShadowString(IntPtr hdc, string s, int textColor, int shadowColor, int x, int y)
        {
            SetTextColor(hdc, shadowColor);
            TextOut(hdc, x + 1, y + 1, s, s.Length);
            SetTextColor(hdc, textColor);
            TextOut(hdc, x, y, s, s.Length);
        }
        /// <summary>
        /// The picture is stretched over the whole client size.
        /// </summary>
        public void DrawPicture(System.Drawing.Graphics g, Picture picture)
        { g.DrawImage(picture.Image, 0, 0, Width, Height); }
        public void Dispose()
        {
            BackBuffer.Dispose();
            Memory.Dispose();
        }
        /// <summary>
        /// Shows the window and runs the game loop on the calling thread until the form closes or
        /// the script stack empties. A frame reads input, handles the full-screen toggle and sets
        /// the next deadline 1000/FPS ms ahead (33 ms at 30 FPS). It then advances with Calc and
        /// draws only if the deadline has not yet passed, so a slow frame skips drawing but still
        /// runs Calc.
        /// </summary>
        public void Run(string startPath, string savePath, bool test)
        {
            Form.Show();
            Program.CenterWindowToScreen();
            TestMode = test;
            System.Drawing.Graphics graphicsMain = System.Drawing.Graphics.FromHwnd(Form.Handle);
            System.Drawing.Graphics graphicsBack = System.Drawing.Graphics.FromImage(BackBuffer);
            Memory.PushText(StartPath = startPath);
            SavePath = savePath;
            int endTime = TickCount;
            while (Form.Created)
            {
                // Window messages are pumped on every pass, since the loop holds the UI thread;
                // passes before endTime do nothing more.
                System.Windows.Forms.Application.DoEvents();
                if (TickCount < endTime)
                {
                    // Idle time was found, so the count of late frames starts again.
                    Delay = 0;
                    continue;
                }
                Keyboard.Update();
                if (Keyboard.Pushed(VK.LEFT)) InputLeft.Pushed = true;
                if (Keyboard.Pushed(VK.UP)) InputUp.Pushed = true;
                if (Keyboard.Pushed(VK.RIGHT)) InputRight.Pushed = true;
                if (Keyboard.Pushed(VK.DOWN)) InputDown.Pushed = true;
                if (Keyboard.Pushed(VK.KEY_Z)) InputA.Pushed = true;
                if (Keyboard.Pushed(VK.KEY_X)) InputB.Pushed = true;
                if (Keyboard.Pushed(VK.KEY_A)) InputSelect.Pushed = true;
                if (Keyboard.Pushed(VK.KEY_S)) InputStart.Pushed = true;
                // Full screen needs Alt and Enter together in the same frame.
                if (Keyboard.Pushed(VK.MENU) && Keyboard.Pushed(VK.RETURN)) InputFullscreen.Pushed = true;
                InputState.UpdateAll();
                if (InputFullscreen.Once)
                {
                    // Only dmSize, the width and the height are filled here; dmFields is set only
                    // when entering full screen.
                    DEVMODE dm = new DEVMODE();
                    dm.dmSize = (short)System.Runtime.InteropServices.Marshal.SizeOf(dm);
                    dm.dmPelsWidth = Width;
                    dm.dmPelsHeight = Height;
                    // A borderless window means full screen is on. Leaving it restores a bordered,
                    // non-topmost window and resets the display mode. The client size is then set
                    // again from the same width and height, which re-centres the window.
                    if (Form.FormBorderStyle == System.Windows.Forms.FormBorderStyle.None)
                    {
                        Form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
                        Form.TopMost = false;
                        ChangeDisplaySettings(ref dm, CDS_Flags.Reset);
                        Width = dm.dmPelsWidth;
                        Height = dm.dmPelsHeight;
                        Program.CenterWindowToScreen();
                    }
                    else
                    {
                        // Entering full screen makes the window borderless, topmost and placed at
                        // the origin, then switches the display resolution to the client size;
                        // FullScreen keeps the change temporary.
                        Form.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                        Form.TopMost = true;
                        Form.Location = new System.Drawing.Point(0, 0);
                        dm.dmFields = DM.PelsWidth | DM.PelsHeight;
                        ChangeDisplaySettings(ref dm, CDS_Flags.FullScreen);
                    }
                }
                endTime = TickCount + (1000 / FPS);
                Calc();
                // QUIT, or the end of the last script, can empty the stack in Calc, and
                // NowSAGMText is then invalid, so the loop ends before the title and drawing.
                if (Memory.TextCount == 0 || !Form.Created)
                    break;
                if (TestMode)
                    Form.Text = "Test Mode: " + Delay + " " + Memory.NowSAGMText.Name;
                if (TickCount < endTime)
                {
                    Draw(graphicsBack);
                    graphicsMain.DrawImage(BackBuffer, 0, 0);
                }
                Delay += 1;
            }
            // The two Graphics objects made at the start are released once the loop ends.
            graphicsMain.Dispose();
            graphicsBack.Dispose();
        }
    }
}
