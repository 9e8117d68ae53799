/*
 * Appends time-stamped lines to a text file in a Log folder beside the program's assembly; the
 * file name defaults to log.txt.
 */
using System;
using System.IO;
using System.Reflection;

namespace Drameza.Helpers
{
    public class Log
    {

        private string directory = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "Log");
        private string filename = "log.txt";
        /// <summary>
        /// hh is the 12-hour clock, and no AM/PM marker is written.
        /// </summary>
        private string timeformat = "yy-MM-dd hh:mm:ss";

		public Log() {}

        public Log(string filename)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Appends one line, the time and the text, to the log file.
        /// </summary>
        public void Write(string text)
        {
            FileSystem.DirectoryCreate(directory);
            FileSystem.FileAppend(Path.Combine(directory, filename), DateTime.Now.ToString(timeformat) + " " + text);
        }

    }
}
