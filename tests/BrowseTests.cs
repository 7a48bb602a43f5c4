/*
 * Exercises browsing against CWebServiceStandIn: CMetaBrowser writing pages into its cache online
 * and serving them offline, its history, profile synchronization, shouts, event attendance, and
 * the navigation and tag forms. Each test starts after Support.ResetState and a log-in, with the
 * web cache folder deleted, so no test sees pages fetched by another. Pages are addressed as the
 * cache location plus a backslash path whose first folder names the page type. Several tests read
 * the written XML, or the store kept by CWebServiceStandIn, back to check what reached it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using last.fm_Mobile;
using lastfmcore;
using Xunit;

namespace Tests
{
    public class BrowseTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset, log-in and cache deletion run
        /// before each one.
        /// </summary>
        public BrowseTests()
        {
            Support.ResetState();
            CWebServiceStandIn.Instance.LogIn(Support.TestDir, CWebServiceStandIn.sPassword);
            string sCache = Path.Combine(Support.TestDir, "web", "cache");
            if (Directory.Exists(sCache))
                Directory.Delete(sCache, true);
        }

        /// <summary>
        /// Gives a fresh browser with bIsOnline set; tests that need no shared history make a new
        /// one for each navigation.
        /// </summary>
        private static CMetaBrowser NewBrowser(bool bOnline)
        {
            CMetaBrowser Browser = new CMetaBrowser();
            Browser.bIsOnline = bOnline;
            return Browser;
        }

        /// <summary>
        /// Loads a page the browser wrote into its cache, so a test can check the attributes and
        /// elements stored there.
        /// </summary>
        private static XmlElement Page(string sFile)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.Load(new CMetaBrowser().GetCacheLocation() + sFile);
            return Doc.DocumentElement;
        }

        /// <summary>
        /// Returns what NavigateToPage returns, a path to the page to show; tests read it as a file
        /// or match its ending, such as online.htm when offline with no cached copy.
        /// </summary>
        private static string Navigate(CMetaBrowser Browser, string sFile)
        {
            return Browser.NavigateToPage(Browser.GetCacheLocation() + sFile);
        }

        [Fact]
        public void NavigationForm_RefusesEmptyFields_AndItsTrackAddressOpensTheTrackPage()
        {
            // Two refusals are expected: one for OK with nothing filled in, and one after choosing
            // page type index 2 with only the first field filled, so that type must need the
            // second field too.
            BrowseNavigationForm Form = new BrowseNavigationForm();
            Form.Show();
            MenuItem Ok = Form.Menu.MenuItems[0];
            List<string> Refusals = Support.CloseMessageBoxes(delegate
            {
                Ok.PerformClick();
                ((ComboBox)Form.Controls["cbxPageType"]).SelectedIndex = 2;
                Form.Controls["txtParam1"].Text = "Some Artist";
                Ok.PerformClick();
            });
            string sRefusal = "You didn't specified which page to open.";
            Assert.Equal(new string[] { sRefusal, sRefusal }, Refusals.ToArray());
            // Given " Some Title ", the heading asserted below is "Some Title ", so the leading
            // space must be dropped and the trailing one kept.
            Form.Controls["txtParam2"].Text = " Some Title ";
            Ok.PerformClick();
            Assert.Equal(DialogResult.OK, Form.DialogResult);

            // The form's sAddress goes straight to an online browser, so it must be a path that
            // NavigateToPage opens as the track page.
            Assert.Contains("<h1>Some Title </h1>", File.ReadAllText(NewBrowser(true).NavigateToPage(Form.sAddress)));
        }

        [Fact]
        public void Browser_WritesEveryPageOnline_AndServesItOfflineFromTheCache()
        {
            // Each row pairs a cache path with text expected in the page built from it; the track
            // path joins artist and title with -a_ps_t-, and event pages are keyed by an id.
            string[,] Pages = {
                { @"\user\alice.xml", "Alice Liddell" }, { @"\artist\Some Artist.xml", "Marble Arch" },
                { @"\track\Some Artist-a_ps_t-Some Title.xml", "Another Title" }, { @"\charts\alice.xml", "Paper Boats" },
                { @"\friends\alice.xml", "carol" }, { @"\neighbours\alice.xml", "bob" }, { @"\radio\alice.xml", "Rainy Day" },
                { @"\shouts\alice.xml", "Nice taste in music!" }, { @"\eventlists\alice.xml", "Indie Night" },
                { @"\events\1001.xml", "The Lantern Rooms" }, { @"\artistevents\Nora Vale.xml", "Folk by the River" } };
            CMetaBrowser Online = NewBrowser(true);
            CMetaBrowser Offline = NewBrowser(false);
            for (int i = 0; i < Pages.GetLength(0); i++)
            {
                // The online pass writes each page into the cache, so the offline browser must
                // then find every one there.
                Assert.Contains(Pages[i, 1], File.ReadAllText(Navigate(Online, Pages[i, 0])));
                Assert.Contains(Pages[i, 1], File.ReadAllText(Navigate(Offline, Pages[i, 0])));
            }

            // bob's profile was never fetched, so offline navigation is expected to give
            // online.htm and keep the requested path in sFormerRequest.
            Assert.EndsWith("online.htm", Navigate(Offline, @"\user\bob.xml"));
            Assert.EndsWith(@"\user\bob.xml", Offline.sFormerRequest);

            // a cached page cut off is written again
            File.WriteAllText(Online.GetCacheLocation() + @"\user\alice.xml", "<user");
            Assert.Contains("Alice Liddell", File.ReadAllText(Navigate(Online, @"\user\alice.xml")));
        }

        [Fact]
        public void Browser_MarksOfflineWhichLinksAreInTheCache()
        {
            // Only carol's profile and alice's friends page get cached; bob's profile, which the
            // friends page also links to, does not.
            Navigate(NewBrowser(true), @"\user\carol.xml");
            Navigate(NewBrowser(true), @"\friends\alice.xml");
            string sHtml = File.ReadAllText(Navigate(NewBrowser(false), @"\friends\alice.xml"));

            // Each profile link on the offline page must carry a class telling whether its file is
            // in the cache.
            Assert.Matches(@"carol\.xml"" class=""LinkFileAvailableOffline", sHtml);
            Assert.Matches(@"bob\.xml"" class=""LinkFileNotAvailableOffline", sHtml);
        }

        [Fact]
        public void Browser_GoesBackThroughItsHistory_ToTheHomepage()
        {
            CMetaBrowser Browser = NewBrowser(true);
            // A browser that has navigated nowhere has no current page.
            Assert.Null(Browser.GetCurrentPage());
            Navigate(Browser, @"\friends\alice.xml");
            Navigate(Browser, @"\user\bob.xml");

            // GetPreviousPage steps back and makes that page current. The expected history, newest
            // first, is bob's profile, alice's friends, alice's profile and then the homepage.
            Assert.EndsWith(@"\user\bob.xml", Browser.GetCurrentPage());
            Assert.EndsWith(@"\friends\alice.xml", Browser.GetPreviousPage());
            Assert.EndsWith(@"\friends\alice.xml", Browser.GetCurrentPage());
            Assert.EndsWith(@"\user\alice.xml", Browser.GetPreviousPage());
            Assert.Equal(Browser.GetHomepage(), Browser.GetPreviousPage());

            // With the username cleared, the homepage is expected to become the static no-user
            // page.
            new CSettings().SetOption("username", "");
            Assert.EndsWith(@"\web\static\nouser.htm", Browser.GetHomepage());
        }

        [Fact]
        public void Synchronize_FetchesEachProfilesPages_OnceADayUnlessForced()
        {
            CMetaBrowser Browser = NewBrowser(false);
            // Adding bob twice must leave one entry, and removing carol must leave only bob.
            Browser.AddToSynchProfiles("bob");
            Browser.AddToSynchProfiles("carol");
            Browser.AddToSynchProfiles("bob");
            Browser.RemoveFromSynchProfiles("carol");
            Assert.Equal(new string[] { "bob" }, Browser.GetSynchProfiles().ToArray());
            Assert.False(Browser.IsSynchProfile("carol"));

            // Synchronize must fetch the pages even though this browser is offline, and leave
            // bIsOnline false afterward.
            Browser.Synchronize(false);
            Assert.False(Browser.bIsOnline);
            foreach (string sFolder in new string[] { "user", "charts", "friends", "neighbours", "radio", "shouts" })
                Assert.True(File.Exists(Browser.GetCacheLocation() + @"\" + sFolder + @"\bob.xml"), sFolder);

            // A second unforced run right after the first must not refetch the deleted page; only
            // the forced run does.
            File.Delete(Browser.GetCacheLocation() + @"\user\bob.xml");
            Browser.Synchronize(false);
            Assert.False(File.Exists(Browser.GetCacheLocation() + @"\user\bob.xml"));
            Browser.Synchronize(true);
            Assert.True(File.Exists(Browser.GetCacheLocation() + @"\user\bob.xml"));
        }

        [Fact]
        public void SubmitShout_ReachesTheShoutbox()
        {
            // A unique text lets the XPath below pick out this shout among any others in the
            // store.
            string sShout = "Shout " + Guid.NewGuid().ToString("N");
            NewBrowser(true).SubmitShout("bob", sShout);

            XmlElement Shout = (XmlElement)CWebServiceStandIn.Instance.ReadStore().SelectSingleNode("/store/shouts/shout[. = '" + sShout + "']");
            Assert.Equal("bob", Shout.GetAttribute("to"));
            Assert.Equal("alice", Shout.GetAttribute("author"));
        }

        [Fact]
        public void ChangeEventAttandance_SetsTheStatus_AndDropsTheCachedEventListOnlyOnSuccess()
        {
            CMetaBrowser Browser = NewBrowser(true);
            string sEventList = Browser.GetCacheLocation() + @"\eventlists\alice.xml";
            // Index i of Commands is expected to be stored as status i: 0 attend, 1 maybe, 2 won't
            // attend.
            string[] Commands = { "I will attend", "Maybe I will attend", "I won't attend" };
            for (int iStatus = 0; iStatus < 3; iStatus++)
            {
                // The event list is navigated to in each round, so a cached copy exists for a
                // successful change to delete.
                Navigate(Browser, @"\eventlists\alice.xml");
                Browser.ChangeEventAttandance("1002", Commands[iStatus]);
                Assert.False(File.Exists(sEventList));
                // The store may hold several attend records for this user and event; the last one
                // must carry the newest status.
                XmlNodeList Attended = CWebServiceStandIn.Instance.ReadStore().SelectNodes("/store/attendance/attend[@user='alice' and @event='1002']");
                Assert.Equal(iStatus.ToString(), ((XmlElement)Attended[Attended.Count - 1]).GetAttribute("status"));
            }

            // Event 999 is expected to fail at the service, which must show one error box and keep
            // the cached event list.
            Navigate(Browser, @"\eventlists\alice.xml");
            Assert.Equal(new string[] { "Setting the attendance failed. For more information, see the logfile." },
                Support.CloseMessageBoxes(delegate { Browser.ChangeEventAttandance("999", "I will attend"); }).ToArray());
            Assert.True(File.Exists(sEventList));
        }

        [Fact]
        public void TagForm_SplitsTagsOnCommas_FillsTheHistoryFromTheServer_OkAndCancel()
        {
            // Seeds the local tag history so that the list starts with exactly jazz.
            new CTagHistory().Add("jazz");
            CreateTagForm Form = new CreateTagForm();
            Form.sArtist = "Some Artist";
            Form.sTrack = "Some Title";
            Form.Show();
            // The private Activated handler is invoked through reflection, after which the history
            // list must hold just the seeded tag.
            typeof(CreateTagForm).GetMethod("CreateTagForm_Activated", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, new object[] { Form, EventArgs.Empty });
            ListView History = (ListView)Form.Controls.Find("lvwTagHistory", true)[0];
            Assert.Equal(new string[] { "jazz" }, History.Items.Cast<ListViewItem>().Select(Item => Item.Text).ToArray());
            // The context menu's first item is expected to fetch tags from the server, adding
            // favourites to the list.
            History.ContextMenu.MenuItems[0].PerformClick();
            Assert.Contains("favourites", History.Items.Cast<ListViewItem>().Select(Item => Item.Text));

            ((ComboBox)Form.Controls.Find("cbxTagType", true)[0]).SelectedIndex = 1;
            // "rock, ,indie," must split at commas into rock and indie, dropping the blank and
            // empty pieces.
            Form.Controls.Find("txtTags", true)[0].Text = "rock, ,indie,";
            // Menu item 0 is OK; with type index 1 the entry must be a track tag for the form's
            // track.
            Form.Menu.MenuItems[0].PerformClick();
            Assert.Equal(DialogResult.OK, Form.DialogResult);
            // The entry goes through CTagCache, so it is the stored and reloaded copy that gets
            // checked.
            new CTagCache().AddToCache(Form.TagEntry);
            CTagEntry Cached = new CTagCache().RetrieveCachedTags()[0];
            Assert.Equal(CTagEntry.ETagStyle.tsTrackTag, Cached.TagStyle);
            Assert.Equal("Some Title", Cached.sTrack);
            Assert.Equal(new string[] { "rock", "indie" }, Cached.Tags.ToArray());

            CreateTagForm Cancelled = new CreateTagForm();
            Cancelled.Show();
            Cancelled.Controls.Find("txtTags", true)[0].Text = "pop";
            // Menu item 1 cancels, which must leave TagEntry with no tags even though text was
            // typed.
            Cancelled.Menu.MenuItems[1].PerformClick();
            Assert.Equal(DialogResult.Cancel, Cancelled.DialogResult);
            Assert.Empty(Cancelled.TagEntry.Tags);
        }

        [Fact]
        public void Paths_GiveThePageTypeFromTheFolder()
        {
            CMetaBrowser Browser = NewBrowser(true);
            List<string> Errors = new List<string>();
            // Errors collects OnError messages, so the test can require none for the known folders
            // and one for an unknown folder.
            Browser.OnError += delegate (object sender, LogEventArgs e) { Errors.Add(e.sMessage); };
            Navigate(Browser, @"\events\1003.xml");
            Navigate(Browser, @"\artistevents\Static Bloom.xml");
            Navigate(Browser, @"\eventlists\carol.xml");
            Assert.Empty(Errors);
            // The root attributes hold the name taken from the file name: the event id, or the
            // name whose events are listed.
            Assert.Equal("1003", Page(@"\events\1003.xml").GetAttribute("id"));
            Assert.Equal("Static Bloom", Page(@"\artistevents\Static Bloom.xml").GetAttribute("events-of"));
            Assert.Equal("carol", Page(@"\eventlists\carol.xml").GetAttribute("events-of"));

            // An unknown folder such as videos must fall back to the connection page and log the
            // path with forward slashes.
            Assert.EndsWith(@"\web\static\connection.htm", Navigate(Browser, @"\videos\alice.xml"));
            Assert.Contains("Browsing: Navigation to an undefined filetype - /videos/alice.xml", Errors);
        }

        [Fact]
        public void Paths_GiveTheNamesFromTheFileName_SplittingTracksAtTheMarker()
        {
            BrowseNavigationForm Form = new BrowseNavigationForm();
            // With only the first field set, the form's address is expected to open bob's profile
            // page.
            Form.Controls["txtParam1"].Text = "bob";
            CMetaBrowser Browser = NewBrowser(true);
            Browser.NavigateToPage(Form.sAddress);
            Assert.Equal("bob", Page(@"\user\bob.xml").SelectSingleNode("name").InnerText);
            // Opening a profile records its name in sLastProfilePage; the track page opened next
            // must clear bLastPageWasProfile.
            Assert.Equal("bob", Browser.sLastProfilePage);

            Navigate(Browser, @"\track\The Lanterns-a_ps_t-Paper Boats.xml");
            XmlElement Track = Page(@"\track\The Lanterns-a_ps_t-Paper Boats.xml");
            // The file name splits at -a_ps_t- into artist The Lanterns and title Paper Boats.
            Assert.Equal("The Lanterns", Track.GetAttribute("artist"));
            Assert.Equal("Paper Boats", Track.GetAttribute("title"));
            Assert.False(Browser.bLastPageWasProfile);

            // a colon in the cache's folder stays; only the names are made safe
            string sCache = Path.Combine(Path.GetTempPath(), "web:" + Guid.NewGuid().ToString("N"));
            // BrowsingCache names the folder the cache goes under, so the page must land in its
            // cache subfolder; the folder is removed at the end because the constructor clears
            // only the default cache.
            new CSettings().SetOption("BrowsingCache", sCache);
            Navigate(Browser, @"\user\bob.xml");
            Assert.True(File.Exists(Path.Combine(sCache, "cache", "user", "bob.xml")));
            Directory.Delete(sCache, true);
        }
    }
}
