/*
 * Wraps the Win32 GetKeyboardState call: Update copies the state of all 256 virtual keys into one
 * shared buffer, and Pushed reads a key from that last copy.
 */
using System.Runtime.InteropServices;

namespace SimpleAdventureGameMaker
{
	/// <summary>
	/// Windows virtual-key codes, the indexes of the GetKeyboardState array.
	/// </summary>
	public enum VK : int
	{
		RETURN = 0x0D, MENU = 0x12,
		LEFT = 0x25, UP = 0x26, RIGHT = 0x27, DOWN = 0x28,
		KEY_A = 0x41, KEY_S = 0x53, KEY_X = 0x58, KEY_Z = 0x5A
	}
	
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
		
		public static bool Pushed(VK vk)
		{
			// GetKeyboardState sets the high bit (128) of a key's byte while that key is down.
			return states[(int)vk] >= 128;
		}
	}
}
