using System;

namespace Drameza.Helpers
{
    [Serializable]
    public class DramezaException : Exception
    {
        /// <summary>
        /// Writes the exception to the log.
        /// </summary>
        public static void Handle(Exception e)
        {
            new Log().Write(e.ToString());
        }
    }
}
