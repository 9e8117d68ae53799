using System;
using System.Collections.Generic;

namespace Drameza.Classes
{
    /// <summary>
    /// The catalogue that the service fills and Storage saves as Collection.bee.
    /// </summary>
    [Serializable]
    public class Collection
    {
        public List<Movie> movies = new List<Movie>();
        public List<Serie> series = new List<Serie>();
    }
}
