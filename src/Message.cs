/*
 * Commands the worker executes against the current state, one per jukebox call. Each forwards its
 * payload to the matching State method. AddSong and GetPlaylist also carry a semaphore created
 * with count zero and maximum one. Execute releases it after storing the result, so WaitForResult
 * on the caller's thread returns only once the result is set. Those two messages are single-use
 * because WaitForResult disposes the semaphore.
 */
using System;
using System.Threading;
using System.Xml.Linq;

namespace Jukebox
{
    interface Message
    {
        void Execute(State state);
    }

    public class AddSong : Message
    {
        public AddSong(SongData song)
        {
            mSemaphore = new Semaphore(0, 1);
            Song = song;
        }

        protected Semaphore mSemaphore;

        private Guid? Result { get; set; }
        private SongData Song { get; set; }

        public void Execute(State state)
        {
            // Result is stored before Release so the waiting thread reads the value set on the
            // worker.
            Result = state.AddSong(Song);
            mSemaphore.Release();
        }

        public Guid? WaitForResult()
        {
            mSemaphore.WaitOne();
            // Disposed after the single wait, so the message cannot be waited on again.
            mSemaphore.Dispose();
            return Result;
        }
    }

    public class RemoveSong : Message
    {
        private Guid Song { get; set; }

        public RemoveSong(Guid song)
        {
            Song = song;
        }

        public void Execute(State state)
        {
            // Removal goes through CancelSong; in Playing, cancelling the song at the head ends it
            // now instead of deleting it.
            state.CancelSong(Song);
        }
    }

    public class AddCommercial : Message
    {
        private CommercialData Commercial { get; set; }

        public AddCommercial(CommercialData commercial)
        {
            this.Commercial = commercial;
        }

        public void Execute(State state)
        {
            state.AddCommercial(this.Commercial);
        }
    }

    public class CancelCommercial : Message
    {
        public CancelCommercial()
        {
        }

        public void Execute(State state)
        {
            state.CancelCommercial();
        }
    }

    public class GetPlaylist : Message
    {
        public GetPlaylist()
        {
            mSemaphore = new Semaphore(0, 1);
        }

        protected Semaphore mSemaphore;

        private XElement Result { get; set; }

        public void Execute(State state)
        {
            Result = state.GetPlaylist();
            mSemaphore.Release();
        }

        public XElement WaitForResult()
        {
            mSemaphore.WaitOne();
            mSemaphore.Dispose();
            return Result;
        }
    }

    public class Stop : Message
    {
        public void Execute(State state)
        {
            // Stop on State constructs Stopping, which makes itself current and ends the worker
            // loop at its next Update.
            state.Stop();
        }
    }
}
