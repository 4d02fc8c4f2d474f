/*
 * Polls every two seconds for a Lync or Communicator process and blocks the calling thread until
 * it stops. When neither is found, including when the check itself fails, it sets the kill switch,
 * invokes proxy_.processCrashed(true) asynchronously and exits. Setting KillSwitch from outside
 * ends the loop.
 */
using System.Threading;
using System.Collections.Concurrent;

namespace LyncWrapper
{
    public class LyncProcessCheckerThread
    {
        private const int PROCESS_CRASH_CHECK_INTERVAL = 2000;

        private LyncProxy proxy_;
        private bool killSwitch;

        public bool KillSwitch
        {
            get { return this.killSwitch; }
            set { this.killSwitch = value; }
        }

        public LyncProcessCheckerThread(LyncProxy proxy)
        {
            this.proxy_ = proxy;
        }

        public void Start()
        {
            while (!killSwitch)
            {
                bool lyncRunning = LyncProcessHelper.isProcessRunning();
                if (!lyncRunning)
                {
                    // The kill switch is checked again under the lock, so a switch that is already
                    // set exits without sending a crash notice.
                    lock (proxy_)
                    {
                        if (killSwitch)
                            break;
                        killSwitch = true;
                    }
                    new processDeliversDelegate(proxy_.processCrashed).BeginInvoke(true, null, null);
                    break;
                }
                Thread.Sleep(PROCESS_CRASH_CHECK_INTERVAL);
            }
        }
    }
}
