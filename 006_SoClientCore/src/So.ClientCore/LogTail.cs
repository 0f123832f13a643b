using System.Text;

namespace So.ClientCore
{
    /// <summary>
    /// Keeps the last lines the game wrote, whether or not anyone had a log file open, so a crash report
    /// can carry the last thing the game said before it died.
    ///
    /// Every write is passed on to the writer it wraps.
    /// </summary>
    public sealed class LogTail : TextWriter
    {
        private readonly TextWriter _inner;
        private readonly int _max;
        private readonly Queue<string> _lines = new();
        private readonly StringBuilder _current = new();
        private readonly object _gate = new();

        /// <summary>
        /// With maxLines 0, only the unfinished current line survives.
        /// </summary>
        public LogTail(TextWriter inner, int maxLines = 200)
        {
            _inner = inner;
            _max = maxLines;
        }

        public override Encoding Encoding => _inner.Encoding;

        public override void Write(char value)
        {
            // The lock keeps writes from different threads out of each other's captured lines. It
            // also keeps the inner writer in the same order as the tail.
            lock (_gate)
            {
                _inner.Write(value);
                if (value == '\n') EndLine();
                else if (value != '\r') _current.Append(value);
            }
        }

        public override void Write(string? value)
        {
            if (value is null) return;
            lock (_gate)
            {
                _inner.Write(value);
                foreach (var c in value)
                {
                    if (c == '\n') EndLine();
                    else if (c != '\r') _current.Append(c);
                }
            }
        }

        public override void WriteLine(string? value)
        {
            lock (_gate)
            {
                _inner.WriteLine(value);
                foreach (var c in value ?? "")
                {
                    if (c == '\n') EndLine();
                    else if (c != '\r') _current.Append(c);
                }
                // Always ends a line, even for null or empty text, matching the newline the inner
                // writer gets.
                EndLine();
            }
        }

        public override void Flush()
        {
            lock (_gate) _inner.Flush();
        }

        /// <summary>What the report attaches, oldest first.</summary>
        public string Snapshot()
        {
            lock (_gate)
            {
                var sb = new StringBuilder();
                foreach (var line in _lines) sb.AppendLine(line);
                // An unfinished last line is included, without a trailing newline.
                if (_current.Length > 0) sb.Append(_current);
                return sb.ToString();
            }
        }

        private void EndLine()
        {
            _lines.Enqueue(_current.ToString());
            _current.Clear();
            while (_lines.Count > _max) _lines.Dequeue();
        }
    }
}
