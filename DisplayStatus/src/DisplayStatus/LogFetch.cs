/*
 * Follows a growing log file and passes each new piece of text to the MoreData subscribers. Start
 * points a FileSystemWatcher at the file's folder and name. If the file is missing, it waits for
 * Created before listening for Changed; an existing file is read at once. Each change reads only
 * bytes past the last position, capped at the newest MaxBytes, filters them line by line and
 * raises MoreData. The skip flags persist between reads, and a new Start resets only the position.
 */
using System;
using System.IO;

namespace DisplayStatus
{
    public class LogFetch
    {
        private string filename = "";
        private FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// Largest number of bytes read per change; any older unread bytes beyond this are skipped.
        /// </summary>
        private int maxBytes = 16384;
        /// <summary>
        /// True when the next character begins a line; a '#' there is kept instead of starting a
        /// skipped run.
        /// </summary>
        private bool firstChar = true;
        private long previousSeekPosition = 0;
        /// <summary>
        /// Set by a '#' inside a line; characters are dropped from it until the next '\r' clears
        /// the flag.
        /// </summary>
        private bool skip = false;

        public LogFetch(string filename)
        {
            this.filename = filename;
        }

        public int MaxBytes
        {
            get { return maxBytes; }
            set { maxBytes = value; }
        }

        public delegate bool MoreDataHandler(object sender, string newData);

        public event MoreDataHandler MoreData;

        public void Start()
        {
            FileInfo fileInfo = new FileInfo(filename);

            // A fresh Start reads the file again from its beginning.
            previousSeekPosition = 0L;
            fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.IncludeSubdirectories = false;
            fileSystemWatcher.Path = fileInfo.DirectoryName;
            fileSystemWatcher.Filter = fileInfo.Name;
            if (!fileInfo.Exists)
            {
                fileSystemWatcher.Created += new FileSystemEventHandler(TargetFile_Created);
                fileSystemWatcher.EnableRaisingEvents = true;
            }
            else
            {
                TargetFile_Changed(null, null);
                StartMonitoring();
            }
        }

        public void Stop()
        {
            fileSystemWatcher.Changed -= new FileSystemEventHandler(TargetFile_Changed);
            fileSystemWatcher.EnableRaisingEvents = false;
            MoreData = null;
            fileSystemWatcher.Dispose();
        }

        public string ReadFullFile()
        {
            StreamReader sr = new StreamReader(filename);
            string fullfile = sr.ReadToEnd();
            sr.Close();
            return fullfile;
        }

        public void StartMonitoring()
        {
            fileSystemWatcher.Changed += new FileSystemEventHandler(TargetFile_Changed);
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void TargetFile_Created(Object source, FileSystemEventArgs e)
        {
            StartMonitoring();
        } // end TargetFile_Created

        public void TargetFile_Changed(Object source, FileSystemEventArgs e)
        {
            try
            {
                // Watcher events arrive on worker threads; the lock keeps two reads from racing
                // over the shared position and flags.
                lock (this)
                {
                    byte[] Buffer = new byte[maxBytes]; // someone notified after many bytes written to file
                    FileStream FileStreamObj = new FileStream(filename,
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // A file that shrank (truncated or rotated) is read again from its start.
                    if (FileStreamObj.Length < previousSeekPosition)
                        previousSeekPosition = 0;
                    // Only the newest maxBytes are kept. With a 50000-byte file and position 0,
                    // reading starts at 33616, and the first 33616 bytes are never passed on.
                    if (FileStreamObj.Length - previousSeekPosition > maxBytes)
                        previousSeekPosition = FileStreamObj.Length - maxBytes;
                    previousSeekPosition = FileStreamObj.Seek(previousSeekPosition, SeekOrigin.Begin);
                    // Read may return fewer than maxBytes; Count is what advances the position and
                    // what gets decoded.
                    int Count = FileStreamObj.Read(Buffer, 0, maxBytes);
                    FileStreamObj.Close();
                    // The next read starts right after the bytes just read.
                    previousSeekPosition += Count;

                    char[] chars = System.Text.Encoding.Default.GetChars(Buffer, 0, Count);

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    System.Text.StringBuilder data = new System.Text.StringBuilder();
                    for (int i = 0; i < chars.Length; i++)
                    {
                        char c = chars[i];
                        if (!firstChar && c == '#') // # not allowed inside message - not allowed to start at first position on line
                            skip = true;
                        // Each '\r' closes a line, whose text is trimmed and ended with \r\n. The
                        // '\r' itself then starts the next buffer, and the later trim removes it.
                        if (c == '\r')
                        {
                            skip = false;
                            data.Append(sb.ToString().Trim() + "\r\n"); // fix Unix style \n and Mac style \r
                            sb = new System.Text.StringBuilder();
                        }
                        firstChar = c == '\n';
                        if (!skip)
                            sb.Append(c);
                    }
                    // Text after the last '\r' is passed on without a line end; the next change
                    // continues it.
                    string res = sb.ToString().Trim();
                    data.Append(res);
                    MoreData(this, data.ToString());
                } // lock
            } // try
            catch (Exception)
            {
            } // catch
        } // end TargetFile_Changed
    } // end LogFetch
}
