using System;
using System.IO;

namespace Drameza.Classes
{
    [Serializable]
    public class Episode
    {
        public int id;
        public string title = string.Empty;
        public string overview = string.Empty;
        public double rating;
        public int ratings;
        public int season;
        public int episode;
        public string thumb = string.Empty;             // Remote file
        public string first_aired = string.Empty;       // yyyy-MM-dd
        public string location = string.Empty;          // Path to the video on disk

        /// <summary>
        /// File name without extension, e.g. "Show - S01E02 - Episode title". The SxxEyy part keeps
        /// the name matching Serie.Handle's season/episode pattern.
        /// </summary>
        public string NiceTitle(string serieTitle)
        {
            string niceName = serieTitle + " - S" + this.season.ToString("00") + "E" + this.episode.ToString("00") + " - " + this.title;
            return string.Join("", niceName.Split(Path.GetInvalidFileNameChars())).TrimEnd('.');
        }
    }
}
