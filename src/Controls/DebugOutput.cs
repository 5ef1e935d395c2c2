/*
 * Shows the most recent log lines in a read-only, multiline text box that fills its parent. The
 * constructor subscribes to the static Log.OnLog event, and Dispose unsubscribes. Events raised on
 * other threads are passed to the UI thread before any text changes, and only the last 20 lines
 * are kept.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Awesome.Controls
{
    public class DebugOutput : TextBox
    {
        public DebugOutput()
        {
            Multiline = true;
            Dock = DockStyle.Fill;
            ReadOnly = true;
            // Made now, as Mono makes none for a control that is not shown: without it lines from
            // other threads would not be passed on to this one.
            CreateHandle();
            Log.OnLog += Log_OnLog;
        }

        private void Log_OnLog(object sender, LogEventArgs e)
        {
            if (InvokeRequired)
            {
                // Invoke is synchronous, so the logging thread waits until the UI thread has
                // appended the line.
                Invoke(new AppendDelegate(Append), e.ToString());
                return;
            }
            Append(e.ToString());
        }

        private readonly List<string> _lastMessages = new List<string>();

        private void Append(string line)
        {
            _lastMessages.Add(line);
            // Adding a 21st line drops the oldest, so the list never holds more than 20.
            if (_lastMessages.Count > 20)
            {
                _lastMessages.RemoveAt(0);
            }
            // The whole text is rebuilt on every line; the caret then moves to the end so the
            // newest line stays in view.
            Text = string.Join("\r\n", _lastMessages.ToArray());
            SelectionStart = TextLength;
            ScrollToCaret();
        }

        protected override void Dispose(bool disposing)
        {
            // Without this, the static event would keep the disposed control reachable and still
            // call into it.
            Log.OnLog -= Log_OnLog;
            base.Dispose(disposing);
        }

        private delegate void AppendDelegate(string line);
    }
}
