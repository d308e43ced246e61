/*
 * Keys for picture slots and audio channels, plus the audio playback states.
 */
namespace SimpleAdventureGameMaker
{
	public enum PictureKey : int { Nothing = 0, Background, Left, Center, Right }
	public enum AudioState : int { Nothing = 0, Stopping, Playing, Pausing, Looping }
	public enum AudioKey   : int { MUSIC = 0, SOUND }
}
