/*
 * Demonstrates the jukebox through JukeboxInstance.Instance. It queues three songs, then prints
 * the playlist after adding a commercial and after removing the second song. It polls every half
 * second until the playlist has no child elements, then stops.
 */
using System;
using System.Threading;
using Jukebox;

class Program
{
    static void Main()
    {
        IJukebox jukebox = JukeboxInstance.Instance;

        jukebox.AddSong(new SongData { Title = "First", Duration = TimeSpan.FromSeconds(2) });
        Guid? second = jukebox.AddSong(new SongData { Title = "Second", Duration = TimeSpan.FromSeconds(3) });
        jukebox.AddSong(new SongData { Title = "Third", Duration = TimeSpan.FromSeconds(2) });
        Console.WriteLine(jukebox.GetPlaylist());

        jukebox.AddCommercial(new CommercialData { Title = "Advert", Duration = TimeSpan.FromSeconds(5) });
        Console.WriteLine(jukebox.GetPlaylist());
        jukebox.CancelCommercial();

        // Value throws if AddSong returned null for the second song.
        jukebox.RemoveSong(second.Value);
        Console.WriteLine(jukebox.GetPlaylist());

        while (jukebox.GetPlaylist().HasElements)
            Thread.Sleep(500);
        Console.WriteLine(jukebox.GetPlaylist());

        jukebox.Stop();
    }
}
