/*
 * Keeps a rolling text log in the single Status string as CRLF-terminated lines, capped at
 * maxLines with the oldest lines dropped first; each change to Status raises a property-change
 * notification.
 */
namespace GARVOTOR.core {
    using System;
    using MVVM;

    public class StatusLog : ObservableProperty {
        private int _maxLines;
        public int lineCount { get; private set; }
        public int maxLines {
            get { return _maxLines; }
            // Lowering the cap trims lines at once, while raising it keeps the current lines.
            set {
                _maxLines = value;
                while (lineCount > _maxLines)
                    RemoveFirstLine();
            }
        }

        private string _status;
        public string Status {
            get { return _status; }
            set {
                if (_status == value) return;
                _status = value;
                NotifyPropertyChanged("Status");
            }
        }

        public StatusLog() {
            maxLines = 20;
            Clear();
        }

        public void AddLine(string line) {
            Status += line + "\r\n";
            lineCount++;
            if (lineCount > maxLines)
                RemoveFirstLine();
        }

        /// <summary>
        /// Relies on each line ending in CRLF, which AddLine appends.
        /// </summary>
        private void RemoveFirstLine() {
            Status = Status.Substring(Status.IndexOf("\r\n") + 2);
            if (lineCount > 0)
                lineCount--;
        }

        public void Clear() {
            Status = "";
            lineCount = 0;
        }
    }
}
