using System;
using System.Globalization;
using System.IO;

namespace KSPVE.Core
{
    /// <summary>
    /// A marker file that exists while a session runs. A marker left over at startup means the
    /// previous session did not end cleanly; its content is the error count recorded during it.
    /// </summary>
    internal sealed class SessionMarker
    {
        const int MaxRecordedErrors = 100;

        public bool PreviousSessionUnclean     { get; }
        public int  PreviousSessionErrorCount  { get; }

        readonly string _path;
        int _errors;

        public SessionMarker(string path)
        {
            _path = path;
            // With no marker present, the previous session counts as clean and its error count
            // stays 0.
            if (!File.Exists(path)) return;
            PreviousSessionUnclean    = true;
            // Content that does not parse still marks the session unclean, with an error count of
            // 0.
            int.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
            PreviousSessionErrorCount = n;
        }

        public void BeginSession()
        {
            // The directory is created first because WriteAllText does not create it. Writing 0
            // makes the marker exist for the whole session.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            Write();
        }

        /// <summary>Counts an error and writes the count to the marker, capped at MaxRecordedErrors.</summary>
        public void RecordError()
        {
            // Errors past the cap are neither counted nor written, so the marker never holds more
            // than 100.
            if (_errors >= MaxRecordedErrors) return;
            _errors++;
            Write();
        }

        public void EndSession()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        void Write() => File.WriteAllText(_path, _errors.ToString(CultureInfo.InvariantCulture));
    }
}
