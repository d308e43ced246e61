using System.Runtime.InteropServices;

namespace SimpleAdventureGameMaker
{
	public static class Keyboard
	{
		private static byte[] states;
		
		[DllImport("user32.dll")]
		private static extern int GetKeyboardState(byte[] lpKeyState);
		
		static Keyboard()
		{
			states = new byte[256];
		}
		
		public static void Update()
		{
			GetKeyboardState(states);
		}
		
		/// <summary>
		/// The high bit of a GetKeyboardState byte marks the key as down, so any value of 128 or
		/// more counts as pressed.
		/// </summary>
		public static bool Pushed(VK vk)
		{
			return states[(int)vk] >= 128;
		}
	}
}
