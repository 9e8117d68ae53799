/*
 * Exception thrown by Serie's constructor when the location or title is empty or missing.
 */
using System;

namespace Drameza.Classes
{
    [Serializable()]
    public class SerieException : Exception
    {
        public SerieException() 
        {

        }
        public SerieException(string message) : base(message)
        {

        }
    }
}
