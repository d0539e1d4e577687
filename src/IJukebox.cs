/*
 * Public commands for the jukebox: AddSong returns an id that RemoveSong later takes, and
 * GetPlaylist returns an XML snapshot.
 */
using System;
using System.Xml.Linq;

namespace Jukebox
{
    public interface IJukebox
    {
        void Stop();
        Guid? AddSong(SongData song);
        void RemoveSong(Guid song);
        void AddCommercial(CommercialData commercial);
        void CancelCommercial();
        XElement GetPlaylist();
    }
}
