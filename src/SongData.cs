/*
 * Title and play length of one song, passed to AddSong.
 */
using System;

namespace Jukebox
{
    public struct SongData
    {
        public string Title;
        public TimeSpan Duration;
    }
}
