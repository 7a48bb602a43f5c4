// The library's one short example: shows BrowseNavigationForm and opens the chosen page online
// through CMetaBrowser, then shows CreateTagForm for the artist and title given on the command
// line and adds the tags to the tag cache.
//   BrowseExample.exe ARTIST TITLE
using System;
using System.Windows.Forms;
using last.fm_Mobile;
using lastfmcore;

namespace BrowseExample
{
	class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			BrowseNavigationForm frmNavigation = new BrowseNavigationForm();
			if (frmNavigation.ShowDialog() == DialogResult.OK)
			{
				CMetaBrowser cbBrowser = new CMetaBrowser();
				cbBrowser.bIsOnline = true;
				Console.WriteLine("Page: " + cbBrowser.NavigateToPage(frmNavigation.sAddress));
			}

			CreateTagForm frmTags = new CreateTagForm();
			frmTags.sArtist = args[0];
			frmTags.sTrack = args[1];
			if (frmTags.ShowDialog() == DialogResult.OK)
			{
				new CTagCache().AddToCache(frmTags.TagEntry);
				Console.WriteLine("Added to the tag cache: " + frmTags.TagEntry.TagStyle + " " + frmTags.TagEntry.sArtist + " - " + frmTags.TagEntry.sTrack + ": " + string.Join(", ", frmTags.TagEntry.Tags));
			}
		}
	}
}
