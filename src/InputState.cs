/*
 * Tracks how long each registered input has been held, counted in UpdateAll calls. Callers set
 * Value or Pushed during a frame, then UpdateAll turns that into Time and clears Value, so Once,
 * Accel, Const and Always describe the last update.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SimpleAdventureGameMaker
{
	public class InputState : IDisposable
	{
		private static List<InputState> list;
		public static int Interval { get; set; }
		
		static InputState()
		{
			Interval = 10;
			list = new List<InputState>();
		}
		
		public static void UpdateAll()
		{
			foreach (InputState state in list)
			{
				if (state.Value != 0f)
				{
					// The cap stops Time from overflowing when an input is held indefinitely.
					if (state.Time < int.MaxValue - 1)
					{
						state.Time++;
					}
				}
				else
				{
					state.Time = -1;
				}
				// Clearing Value means an input reads as released at the next update unless it is
				// set again.
				state.Value = 0;
			}
		}
		
		public InputState()
		{
			Time = -1;
			list.Add(this);
		}
		
		public float Value { get; set; }
		public bool Pushed
		{
			get
			{
				return Value != 0f;
			}
			set
			{
				Value = value ? 1f : 0f;
			}
		}
		public int Time { get; private set; }
		public bool Once
		{
			get
			{
				return Time == 0;
			}
		}
		public bool Accel
		{
			get
			{
				return Once || Time >= Interval;
			}
		}
		public bool Const
		{
			get
			{
				// With Interval 10 this is true at Time 0, 10, 20 and so on; when released, -1 %
				// 10 is -1, so it is false.
				return Time % Interval == 0;
			}
		}
		public bool Always
		{
			get
			{
				return Time >= 0;
			}
		}
		public void Dispose()
		{
			list.Remove(this);
		}
	}
}
