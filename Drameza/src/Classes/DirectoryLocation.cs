/*
 * Models a scanned folder for data binding, holding its path, type label, size text and how many
 * catalogued entries lie under it, and raises PropertyChanged on every property set so bound views
 * refresh. The two-argument constructor and Recount follow the same path: Size comes from
 * FileSystem.DirectorySize, then the stored collection is loaded through
 * Storage.DeserializeCollection and movie or serie entries are tallied by location. Recount reads
 * Name and Type as already set, so they must be assigned before it is called.
 */
using System;
using System.ComponentModel;
using System.IO;
using Drameza.Helpers;


namespace Drameza.Classes
{
    public class DirectoryLocation : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        private string _size;
        public string Size
        {
            get { return _size; }
            set
            {
                _size = value;
                RaisePropertyChanged("Size");
            }
        }

        /// <summary>
        /// Count stays at its previous value, 0 for a new instance, when Type is neither "movie"
        /// nor "serie", because neither counting branch runs.
        /// </summary>
        private Int32 _count;
        public Int32 Count
        {
            get { return _count; }
            set
            {
                _count = value;
                RaisePropertyChanged("Count");
            }
        }

        private string _type;
        public string Type
        {
            get { return _type; }
            set
            {
                _type = value;
                RaisePropertyChanged("Type");
            }
        }

        /// <summary>
        /// Leaves every property at its default and raises no events; Name and Type need assigning
        /// before Recount can use them.
        /// </summary>
        public DirectoryLocation()
        {

        }

        public DirectoryLocation(string name, string type)
        {
            // Any failure is passed to DramezaException.Handle, and properties set before the
            // failure keep their values.
            try
            {
                Name = name;
                Type = type;
                Size = FileSystem.DirectorySize(name);
                var c = Storage.DeserializeCollection();

                // The type comparison is exact and case-sensitive, so any other spelling skips
                // counting.
                if (type == "movie")
                {
                    Count = 0;
                    // Trimming and then appending one separator makes "C:\Movies" and "C:\Movies\"
                    // both search for "C:\Movies\", so "C:\Movies\a\x.mkv" matches while
                    // "C:\Movies2\x.mkv" does not.
                    foreach (Movie movie in c.movies)
                    {
                        // An entry counts when its location contains the folder's path, ending in a
                        // separator, anywhere and its id is nonzero.
                        if (movie.location.IndexOf(name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) >= 0 && movie.id != 0)
                        {
                            Count += 1;
                        }
                    }
                }
                else if(type == "serie")
                {
                    // Series are counted by the same path and nonzero-id rule as movies.
                    Count = 0;
                    foreach (Serie serie in c.series)
                    {
                        if (serie.location.IndexOf(name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) >= 0 && serie.id != 0)
                        {
                            Count += 1;
                        }
                    }
                }
            }
            catch (Exception ex) { DramezaException.Handle(ex); }
        }

        public void Recount()
        {
            try
            {
                Size = FileSystem.DirectorySize(Name);
                var c = Storage.DeserializeCollection();

                if (Type == "movie")
                {
                    // Resetting to 0 first keeps repeated Recount calls from adding onto an old
                    // total; since every increment goes through the setter, listeners see 0 and
                    // then each step up.
                    Count = 0;
                    foreach (Movie movie in c.movies)
                    {
                        if (movie.location.IndexOf(Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) >= 0 && movie.id != 0)
                        {
                            Count += 1;
                        }
                    }
                }
                else if(Type == "serie")
                {
                    Count = 0;
                    foreach (Serie serie in c.series)
                    {
                        if (serie.location.IndexOf(Name.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) >= 0 && serie.id != 0)
                        {
                            Count += 1;
                        }
                    }
                }
            }
            catch (Exception ex) { DramezaException.Handle(ex); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            // With no handler attached, raising does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
