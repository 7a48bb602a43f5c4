/*
 * Identifies page kinds; ptUnknown is 0, the default value of an unset field.
 */
namespace lastfmcore
{
	public enum EPageType
	{
		ptUnknown=0,
		ptUser=1,
		ptArtist=2,
		ptTrack=3,
		ptCharts=4,
		ptFriends=5,
		ptNeighbours=6,
		ptRadio=7,
		ptShoutbox=8,
		ptEventListUser=9,
		ptEvent=10,
		ptEventListArtist=11

	}
}
