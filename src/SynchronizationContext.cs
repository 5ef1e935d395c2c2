/*
 * Runs delegates on the thread that created the instance by routing them through a hidden Windows
 * Forms control. Post queues the call and returns at once, while Send blocks until the call has
 * run.
 */
using System.Windows.Forms;

namespace Awesome
{
    class SynchronizationContext
    {
        readonly Control contextControl;

        public SynchronizationContext()
        {
            this.contextControl = new Control();
            // Reading Handle creates the window handle now, on the constructing thread, and Invoke
            // and BeginInvoke later marshal to that thread. The instance therefore has to be
            // created on the UI thread.
            var h = contextControl.Handle;
        }

        public delegate void SyncDelegate(object state);


        public void Post(SyncDelegate d, object state)
        {
            if (contextControl != null)
            {
                contextControl.BeginInvoke(d, state);
            }
            else
            {
                d(state);
            }
        }

        public void Send(SyncDelegate d, object state)
        {
            if (contextControl != null)
            {
                contextControl.Invoke(d, state);
            }
            else
            {
                d(state);
            }
        }

        public bool Required
        {
            get { return (contextControl != null); }
        }
    }
}
