/*
 * Writes a movie's title and id as a small XML file with root Disc and the child elements Name and
 * ID.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using Drameza.Classes;
using Drameza.Helpers;

namespace Drameza.Meta
{
    /// <summary>
    /// Windows Media Center's DVD id file, "&lt;video name&gt;.dvdid.xml".
    /// </summary>
    [Serializable, XmlRoot("Disc")]
    public class WmcMovie
    {
        public string Name = string.Empty;
        public string ID = string.Empty;

        public WmcMovie(Movie movie, Config configuration)
        {
            this.Name = movie.title;
            this.ID = movie.id.ToString();
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the type.
        /// </summary>
        public WmcMovie()
        {
        }

        public static void Save(string path, WmcMovie metadata)
        {
            try
            {
                // An existing file is left untouched, so metadata is written only once per path.
                if (FileSystem.FileExists(path))
                {
                    return;
                }
                XmlSerializer serializer = new XmlSerializer(typeof(WmcMovie));
                using (FileStream file = new FileStream(path, FileMode.Create))
                {
                    serializer.Serialize(file, metadata);
                }
            }
            catch (Exception ex)
            {
                // Any failure is passed to DramezaException.Handle instead of reaching the caller.
                DramezaException.Handle(ex);
            }
        }
    }
}
