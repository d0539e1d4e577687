/*
 * Runs one worker thread that owns the current state and applies queued messages to it. The public
 * methods only enqueue a message and signal a semaphore while holding a lock on the instance. The
 * worker loops as long as the state's Update returns true. For each semaphore signal it dequeues
 * one message and executes it against whatever state is current at that moment. AddSong and
 * GetPlaylist block until the worker has run their message, and the other calls return at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;

namespace Jukebox
{
    public class JukeboxInstance : IJukebox
    {
        /// <summary>
        /// The current state. Messages run by the worker replace it through ChangeState, and the
        /// loop rereads it on every pass.
        /// </summary>
        State mState;

        private JukeboxInstance()
        {
            // The Idle constructor already registers itself through ChangeState, so this
            // assignment stores the same object. The thread starts only after mState is set,
            // because Run calls Update at once.
            mState = new Idle(this);
            mThread = new Thread(Run);
            mThread.Start();
        }

        public static IJukebox Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// The static initializer builds the single instance, and so starts the worker thread, when
        /// the type is first used.
        /// </summary>
        private static JukeboxInstance instance = new JukeboxInstance();

        private Thread mThread = null;
        /// <summary>
        /// Counts the messages waiting in the queue, with one Release per Enqueue. Release throws
        /// SemaphoreFullException if the count would pass 1000.
        /// </summary>
        private Semaphore mSemaphore = new Semaphore(0, 1000);
        private Queue<Message> mMessages = new Queue<Message>();
        
        /// <summary>
        /// Called from State's constructor, so creating any state makes it current.
        /// </summary>
        public void ChangeState(State nextState)
        {
            mState = nextState;
        }

        private void Run()
        {
            while (mState.Update())
            {
                // GetTimeout is zero for every state, so WaitOne only checks the count and the
                // loop goes back to Update, which polls the time-based transitions. Each
                // successful wait matches one enqueued message, so Dequeue finds one.
                if (mSemaphore.WaitOne(mState.GetTimeout()))
                {
                    Message message = null;
                    lock (this)
                    {
                        message = mMessages.Dequeue();
                    }
                    // Runs outside the lock so callers can keep enqueuing. The message sees the
                    // state that is current now, which earlier messages may have replaced.
                    message.Execute(mState);
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                mMessages.Enqueue(new Stop());
                mSemaphore.Release();
            }
        }

        public Guid? AddSong(SongData song)
        {
            AddSong message = new AddSong(song);

            lock (this)
            {
                mMessages.Enqueue (message);
                mSemaphore.Release();
            }

            // Blocks the calling thread until the worker has executed the message. Returns null
            // when the current state keeps the base default, as Stopping does.
            return message.WaitForResult();
        }

        public void RemoveSong(Guid song)
        {
            lock (this)
            {
                mMessages.Enqueue(new RemoveSong(song));
                mSemaphore.Release();
            }
        }

        public void AddCommercial(CommercialData commercial)
        {
            lock (this)
            {
                mMessages.Enqueue(new AddCommercial(commercial));
                mSemaphore.Release();
            }
        }

        public void CancelCommercial()
        {
            lock (this)
            {
                mMessages.Enqueue(new CancelCommercial());
                mSemaphore.Release();
            }
        }

        public XElement GetPlaylist()
        {
            GetPlaylist message = new GetPlaylist();

            lock (this)
            {
                mMessages.Enqueue(message);
                mSemaphore.Release();
            }

            return message.WaitForResult();
        }


    }
}
