/*
 * A finite state machine for playback with the states Idle, Playing, Commercial and Stopping, all
 * driven from the jukebox worker thread. Each state's constructor calls ChangeState with itself,
 * so creating a state is what makes it current, and transitions happen by constructing the next
 * state. Timing uses absolute DateTime deadlines: events shift them, and Update, polled by the
 * worker loop, compares them with the clock. A Commercial that interrupts music keeps the
 * interrupted Playing in mBack. It moves that object's song deadline whenever the commercial's own
 * end moves, then makes it current again when the commercial ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Jukebox
{
    // klasa bazowa dla automatu skonczonego, dziedziczone sa w niej domyslnie implementacje funkcji przejsc,
    // ktora zwraca brak reakcji

    public abstract class State
    {

        /// <summary>
        /// Because this runs for every subclass, an expression like new Stopping(mJukebox) switches
        /// the machine even when its result is discarded.
        /// </summary>
        public State(JukeboxInstance jukebox)
        {
            mJukebox = jukebox;
            mJukebox.ChangeState(this);
        }

        protected JukeboxInstance mJukebox;

        /// <summary>
        /// Idle, Playing and Commercial override this; the null reaches the AddSong caller as no
        /// id.
        /// </summary>
        public virtual Guid? AddSong(SongData song)
        {
            return null;
        }

        public virtual void CancelSong(Guid song)
        {
        }

        public virtual void AddCommercial(CommercialData commercial)
        {
        }

        public virtual void CancelCommercial()
        {
        }

        public virtual bool Update()
        {
            return true;
        }

        public virtual XElement GetPlaylist()
        {
            // Returns a fresh empty root on each call, which overrides then fill.
            return new XElement("playlist");
        }

        public TimeSpan GetTimeout()
        {
            // Not virtual, so it is zero in every state and the worker's WaitOne never blocks.
            return TimeSpan.Zero;
        }

        public void Stop()
        {
            // Not virtual, so every state stops the same way: the new Stopping becomes current.
            new Stopping(mJukebox);
        }
    }

    // bezczynnosc

    public class Idle : State
    {
        public Idle(JukeboxInstance jukebox) : base(jukebox) { }

        public override Guid? AddSong(SongData song)
        {
            // Constructing Playing makes it current, and the song is then added to it, so the id
            // comes from Playing.
            State state = new Playing(mJukebox);
            return state.AddSong(song);
        }

        public override void AddCommercial(CommercialData commercial)
        {
            // The Commercial is created with no Playing to return to, so when it ends Update goes
            // to Idle.
            State state = new Commercial (mJukebox);
            state.AddCommercial(commercial);
        }

        public override bool Update()
        {
            return true;
        }
    }

    // gra muzyka

    public class Playing : State
    {
        /// <summary>
        /// Songs in play order with their ids. The head is the song now playing and stays queued
        /// until its deadline passes.
        /// </summary>
        readonly Queue<KeyValuePair<Guid, SongData>> mPlaylist = new Queue<KeyValuePair<Guid, SongData>>();
        Commercial mCommercial = null;
        /// <summary>
        /// Deadline of the head song.
        /// </summary>
        DateTime mEndSong = DateTime.Now;

        public Playing(JukeboxInstance jukebox) : base(jukebox) { }

        public override Guid? AddSong(SongData song)
        {
            Guid guid = Guid.NewGuid();

            // Only a song that starts at once sets the deadline from Now; a queued song's length
            // is added in Update when it reaches the head. Example: adding a 3-minute song to an
            // empty queue gives Now+3min, and adding a 4-minute song after that leaves the
            // deadline unchanged.
            if (mPlaylist.Count == 0)
                mEndSong = DateTime.Now + song.Duration;

            mPlaylist.Enqueue(new KeyValuePair<Guid, SongData>(guid, song));

            return guid;
        }

        public override void AddCommercial(CommercialData commercial)
        {
            // Passing this as the back makes the new Commercial current while this Playing and its
            // queue wait in its mBack.
            mCommercial = new Commercial(mJukebox, this);

            // The current song pauses because its deadline moves by the whole commercial. The new
            // Commercial's end still equals its construction time, so its AddCommercial does not
            // shift this deadline again.
            mEndSong += commercial.Duration;

            mCommercial.AddCommercial(commercial);
        }

        public override bool Update()
        {
            if (mEndSong > DateTime.Now)
                return true;

            // The deadline has passed, so the head song has finished.
            mPlaylist.Dequeue();

            if (mPlaylist.Count == 0)
            {
                // With nothing left, Idle makes itself current and this Playing is dropped.
                new Idle(mJukebox);
                return true;
            }

            KeyValuePair<Guid, SongData> nextsong = mPlaylist.First();
            // The next song's length is added to the old deadline, not to Now, so a late poll does
            // not delay the schedule. Example: a deadline T seen one second late still gives a
            // 2-minute song the end T+2min.
            mEndSong += nextsong.Value.Duration;

            return true;
        }

        public override void CancelSong(Guid song)
        {
            // The playing song stays queued; setting its deadline to Now lets the next Update
            // dequeue it and start the following song.
            if (mPlaylist.First().Key == song)
            {
                mEndSong = DateTime.Now;
                return;
            }

            // Any other song is filtered out by id and the queue is refilled in the same order; an
            // unknown id leaves the queue unchanged.
            var rest = mPlaylist.Where(e => e.Key != song).ToList();
            mPlaylist.Clear();
            rest.ForEach(mPlaylist.Enqueue);
        }

        public void Postpone(TimeSpan time)
        {
            // Negative spans bring the deadline forward, and Commercial uses both directions.
            mEndSong += time;
        }

        public override XElement GetPlaylist()
        {
            XElement result = base.GetPlaylist();

            // Whole seconds left on the current song, truncated toward zero: 90.7 s gives 90, and
            // an overdue song gives a negative value.
            result.Add(new XAttribute("timeout", (int)(mEndSong - DateTime.Now).TotalSeconds));

            foreach (var song in mPlaylist.Select(e => e.Value))
            {
                result.Add(new XElement("song",
                    new XElement("title", song.Title),
                    new XElement("duration", song.Duration.ToString())
                ));
            }

            return result;
        }
    }

    // gra reklama

    public class Commercial : State
    {
        /// <summary>
        /// Used from Idle, where there is no music to return to.
        /// </summary>
        public Commercial(JukeboxInstance jukebox) : base(jukebox) { }

        /// <summary>
        /// Used by Playing.AddCommercial; back is the interrupted Playing.
        /// </summary>
        public Commercial(JukeboxInstance jukebox, Playing back) : base(jukebox)
        {
            mBack = back;
        }

        private CommercialData mCommercial;

        Playing mBack = null;

        /// <summary>
        /// Starts at construction time, so until AddCommercial sets it the commercial counts as
        /// already over.
        /// </summary>
        DateTime mEndCommercial = DateTime.Now;

        public override Guid? AddSong(SongData song)
        {
            // The back's deadline already covers the commercial, so the song is only queued there.
            if (mBack != null)
                return mBack.AddSong(song);

            // The Playing constructor makes itself current, and the next line restores this
            // commercial so the music waits for it.
            mBack = new Playing(mJukebox);
            mJukebox.ChangeState(this);

            Guid? guid = mBack.AddSong(song);
            // Moves the new song's end past the rest of the commercial: with 20 s left, a 3-minute
            // song ends at Now+3min20s.
            mBack.Postpone(mEndCommercial - DateTime.Now);
            return guid;
        }

        // skoro to reklama, to nie od razu wraca do muzyki

        public override void AddCommercial(CommercialData commercial)
        {
            // A new commercial replaces the running one and restarts from Now, and the back moves
            // by the new end minus the old end. Example: if the old one ends in 10 s, a 30 s
            // commercial shifts the back by +20 s and a 5 s one by −5 s.
            if (mBack != null && mEndCommercial > DateTime.Now)
                mBack.Postpone(DateTime.Now + commercial.Duration - mEndCommercial);

            mCommercial = commercial;
            mEndCommercial = DateTime.Now + commercial.Duration;
            
        }

        public override XElement GetPlaylist()
        {
            XElement result = base.GetPlaylist();

            // Takes the songs from the back, but swaps its timeout attribute for the commercial's
            // remaining seconds.
            if (mBack != null)
            {
                result = mBack.GetPlaylist();
                result.RemoveAttributes();
            }

            result.Add(new XAttribute("timeout", (int)(mEndCommercial - DateTime.Now).TotalSeconds));

            // AddFirst puts the commercial element before the songs.
            result.AddFirst(new XElement("commercial", mCommercial.Title));

            return result;
        }

        public override bool Update()
        {
            if (mEndCommercial > DateTime.Now)
                return true;

            // The Idle constructor already makes itself current, so ChangeState repeats it.
            // Otherwise the interrupted Playing resumes with its queue and deadline.
            if (mBack == null)
            {
                mJukebox.ChangeState(new Idle(mJukebox));
            }
            else
            {
                mJukebox.ChangeState(mBack);
            }

            return true;
        }

        public override void CancelSong(Guid song)
        {
            // a song cancelled while playing ends when the commercial does
            if (mBack != null)
            {
                // The back is first moved as if the commercial were over. For the playing song,
                // Playing.CancelSong sets the deadline to Now, and adding rest back moves it to
                // the commercial's end. For any other song the two shifts cancel out.
                TimeSpan rest = mEndCommercial - DateTime.Now;
                mBack.Postpone(-rest);
                mBack.CancelSong(song);
                mBack.Postpone(rest);
            }
        }

        public override void CancelCommercial()
        {
            // While the commercial runs, this span is minus its unplayed remainder, so with 15 s
            // left the back's deadline moves 15 s earlier.
            if (mBack != null)
                mBack.Postpone(DateTime.Now - mEndCommercial);

            // Ends the commercial now, so the next Update leaves this state.
            mEndCommercial = DateTime.Now;
        }
    }

    public class Stopping : State
    {
        public Stopping(JukeboxInstance jukebox) : base(jukebox) { }

        public override bool Update()
        {
            // Returning false ends the worker's Run loop, and the thread exits.
            return false;
        }
    }
}
