using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace UrlDL
{
    /// <summary>
    /// A process whose standard output and error are gathered into SB. The exit event is set once
    /// the process has exited and both streams have been read to their end.
    /// </summary>
    class ProcessWithOutput : Process
    {
        private ManualResetEvent exitEvent = new ManualResetEvent(false);
        private int outstanding = 3;    // exit, end of stdout, end of stderr

        public StringBuilder SB { get; private set; }

        public ProcessWithOutput()
        {
            SB = new StringBuilder();
            EnableRaisingEvents = true;
            OutputDataReceived += GotData;
            ErrorDataReceived += GotData;
            Exited += (s, e) => SignalOne();
        }

        private void GotData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null)
            {
                SignalOne();
                return;
            }
            lock (SB)
            {
                SB.AppendLine(e.Data);
            }
        }

        private void SignalOne()
        {
            if (Interlocked.Decrement(ref outstanding) == 0)
            {
                exitEvent.Set();
            }
        }

        public WaitHandle GetExitEvent()
        {
            return exitEvent;
        }

        public void StartAsyncOps()
        {
            BeginOutputReadLine();
            BeginErrorReadLine();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                exitEvent.Close();
            }
            base.Dispose(disposing);
        }
    }
}
