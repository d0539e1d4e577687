/*
 * Tests the jukebox's timing in real time. Each test builds its own instance, queues songs and
 * commercials, sleeps, then compares the playlist XML. Two helpers read that XML: one flattens its
 * children to titles, the other reads its timeout attribute. Sleeps leave a margin around song
 * lengths, so timeout checks use ranges.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Jukebox.Tests
{
    // Each test takes a fresh jukebox, idle at the start, and stops it at the end.
    public class JukeboxTests : IDisposable
    {
        /// <summary>
        /// Passing true lets Activator use a non-public constructor, so each test gets its own
        /// jukebox rather than JukeboxInstance.Instance; Dispose stops it after every test.
        /// </summary>
        readonly IJukebox mJukebox = (IJukebox)Activator.CreateInstance(typeof(JukeboxInstance), true);

        public void Dispose()
        {
            mJukebox.Stop();
        }

        static SongData Song(string title, double seconds)
        {
            return new SongData { Title = title, Duration = TimeSpan.FromSeconds(seconds) };
        }

        static CommercialData Ad(string title, double seconds)
        {
            return new CommercialData { Title = title, Duration = TimeSpan.FromSeconds(seconds) };
        }

        string[] Titles()
        {
            // Songs map to their title element and any other child to name:value, so a commercial
            // shows as commercial:Ad, in the playlist's own child order.
            return mJukebox.GetPlaylist().Elements().Select(e => e.Name == "song" ? (string)e.Element("title") : e.Name + ":" + e.Value).ToArray();
        }

        int Timeout()
        {
            // The int cast throws when the attribute is absent, as it is on the empty playlist
            // checked in SongsPlayInTurnThenIdle.
            return (int)mJukebox.GetPlaylist().Attribute("timeout");
        }

        [Fact]
        public void SongsPlayInTurnThenIdle()
        {
            Guid? a = mJukebox.AddSong(Song("A", 2));
            Guid? b = mJukebox.AddSong(Song("B", 2));
            Assert.NotNull(a);
            Assert.NotEqual(a, b);
            Assert.Equal(new[] { "A", "B" }, Titles());

            // At 3 s, A (2 s) has ended and B, 1 s into its 2 s, remains.
            Thread.Sleep(3000);
            Assert.Equal(new[] { "B" }, Titles());

            Thread.Sleep(2000);
            // At 5 s B has ended too, and the idle playlist has neither children nor a timeout
            // attribute.
            Assert.Equal("<playlist />", mJukebox.GetPlaylist().ToString());
        }

        [Fact]
        public void PlaylistListsSongsInOrderWithTimeout()
        {
            mJukebox.AddSong(Song("A", 3));
            mJukebox.AddSong(Song("B", 5));

            XElement playlist = mJukebox.GetPlaylist();
            Assert.Equal("playlist", playlist.Name);
            // A lasts 3 s, so 2 to 3 allows for time elapsed since it was added.
            Assert.InRange((int)playlist.Attribute("timeout"), 2, 3);
            Assert.Equal(new[] { "A", "B" }, playlist.Elements("song").Select(e => (string)e.Element("title")));
            Assert.Equal(new[] { "00:00:03", "00:00:05" }, playlist.Elements("song").Select(e => (string)e.Element("duration")));
        }

        [Fact]
        public void CommercialHoldsSongBackUntilItEnds()
        {
            mJukebox.AddSong(Song("A", 6));
            mJukebox.AddCommercial(Ad("Ad", 1));
            // The commercial is listed ahead of the song that was already playing.
            Assert.Equal(new[] { "commercial:Ad", "A" }, Titles());

            Thread.Sleep(2000);
            Assert.Equal(new[] { "A" }, Titles());

            // a commercial that replaces a running one holds the song back by its own length
            mJukebox.AddCommercial(Ad("Long", 30));
            mJukebox.AddCommercial(Ad("Short", 1));
            Thread.Sleep(2000);
            Assert.Equal(new[] { "A" }, Titles());
            // Trace: A plays from 1 s to 2 s, is held for Short's 1 s, then plays again, so near 4
            // s it has about 4 s left; counting Long's 30 s would put it far above 4.
            Assert.InRange(Timeout(), 1, 4);
        }

        [Fact]
        public void CommercialBegunWhileIdleKeepsSongBehindIt()
        {
            mJukebox.AddCommercial(Ad("Solo", 2));
            mJukebox.AddSong(Song("D", 2));
            Assert.Equal(new[] { "commercial:Solo", "D" }, Titles());

            // the song's own time starts when the commercial ends
            Thread.Sleep(3000);
            // Solo ends at 2 s and D's 2 s run from there, so D is still listed at 3 s.
            Assert.Equal(new[] { "D" }, Titles());
        }

        [Fact]
        public void CancelledCommercialGivesSongItsTimeBack()
        {
            mJukebox.AddSong(Song("A", 3));
            mJukebox.AddSong(Song("B", 3));
            int before = Timeout();

            mJukebox.AddCommercial(Ad("Long", 30));
            mJukebox.CancelCommercial();
            Assert.Equal(new[] { "A", "B" }, Titles());
            // Cancelling straight away leaves the timeout where it was, less at most 1 s of play.
            Assert.InRange(Timeout(), before - 1, before);

            Thread.Sleep(3500);
            // 3.5 s covers A's 3 s, so only B remains.
            Assert.Equal(new[] { "B" }, Titles());
        }

        [Fact]
        public void RemoveSongTakesOutTheSongItNames()
        {
            // Removing an unknown id, even with nothing queued, must not throw.
            mJukebox.RemoveSong(Guid.NewGuid());
            Guid a = mJukebox.AddSong(Song("A", 5)).Value;
            Guid b = mJukebox.AddSong(Song("B", 5)).Value;
            Guid c = mJukebox.AddSong(Song("C", 5)).Value;

            mJukebox.RemoveSong(c);
            Assert.Equal(new[] { "A", "B" }, Titles());

            mJukebox.RemoveSong(Guid.NewGuid());
            Assert.Equal(new[] { "A", "B" }, Titles());

            mJukebox.RemoveSong(a);
            Assert.Equal(new[] { "B" }, Titles());
            // With A gone, B plays next, and a timeout of 4 to 5 shows its 5 s starting about now.
            Assert.InRange(Timeout(), 4, 5);

            // the song that plays, removed during a commercial, gives way to the next when the commercial ends
            mJukebox.AddSong(Song("D", 3));
            mJukebox.AddCommercial(Ad("Ad", 30));
            mJukebox.RemoveSong(b);
            mJukebox.CancelCommercial();
            Thread.Sleep(500);
            Assert.Equal(new[] { "D" }, Titles());
            // B is removed while the ad holds it; once the ad is cancelled, D follows within 500
            // ms with about 3 s left.
            Assert.InRange(Timeout(), 2, 3);
        }

        [Fact]
        public void StopEndsTheJukeboxThread()
        {
            // Reflection reads the private mThread field, so renaming that field breaks this test.
            Thread thread = (Thread)typeof(JukeboxInstance).GetField("mThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mJukebox);
            mJukebox.AddSong(Song("A", 30));

            mJukebox.Stop();
            // Join returns false if the thread still runs after 5 s, even though a 30 s song is
            // queued.
            Assert.True(thread.Join(TimeSpan.FromSeconds(5)));
        }
    }
}
