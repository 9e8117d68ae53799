/*
 * One season of a series: its number, remote poster and fanart addresses, and its episodes.
 */
using System;
using System.Collections.Generic;

namespace Drameza.Classes
{
    [Serializable]
    public class Season
    {
        public int season;
        public string poster = string.Empty;            // Remote file
        public string fanart = string.Empty;            // Remote file
        public List<Episode> episodes = new List<Episode>();
    }
}
