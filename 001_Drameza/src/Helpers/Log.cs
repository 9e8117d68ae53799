using System.IO;
using System.Reflection;

namespace Drameza.Helpers
{
    public class Log
    {

        /// <summary>
        /// Log files go in a "Log" folder beside the executable.
        /// </summary>
        private string directory = Path.Combine(Path.GetDirectoryName(typeof(MainWindow).Assembly.Location), "Log");
        private string filename = "log.txt";
        private string timeformat = "yy-MM-dd hh:mm:ss";

		public Log() {}

        public Log(string filename) {}

		public void Write(string text) {}

    }
}
