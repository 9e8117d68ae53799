/*
 * Hosts the main window: it shows a splash image, starts a named service, loads or creates the
 * saved configuration and applies the chosen skin before building the XAML. The window is its own
 * data context, so its properties map settings checkboxes and directory lists straight onto fields
 * of the shared Config object. Setters only mark that object dirty with toSave, and a five-second
 * DispatcherTimer refreshes the directories, writes pending changes and recomputes the movie and
 * series counts and sizes. Button handlers add or remove library folders, toggle the service, swap
 * skin dictionaries, delete metadata files and check a web endpoint for a newer version.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Drameza.Classes;
using Drameza.Helpers;
using Drameza;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Diagnostics;
using Version = Drameza.Helpers.Version;


namespace Drameza
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Wrapper for the background service; it is started in the constructor and toggled from
        /// the status label.
        /// </summary>
        private Service service;
        /// <summary>
        /// Shared settings object that every bound property reads and writes. The timer and several
        /// handlers replace it with the value returned by Config.DirectoryRefresh, so other code
        /// should always go through this field rather than keep its own copy.
        /// </summary>
        private Config configuration;
        /// <summary>
        /// Drives the periodic refresh in Timer every five seconds on the UI thread.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// The skin dictionary currently merged into the application resources; the skin handlers
        /// remove this exact instance before adding a new one, so only one skin is merged at a
        /// time.
        /// </summary>
        private ResourceDictionary rd;


        public MainWindow()
        {
            // Show(false) turns off automatic closing, so the splash stays up through loading and
            // is faded out by the Close call near the end of the constructor.
            SplashScreen splashScreen = new SplashScreen("Images/splash.png");
            splashScreen.Show(false);

            service = new Service("GalraTra");
            service.Start();

            // Configuration must be non-null before Timer runs below, because Timer reads its
            // directory lists directly.
            configuration = Config.Load();

            // When Config.Load yields null, a fresh Config is created with appPath set to the
            // roaming application data folder and saved at once, so the next start finds a file.
            if (configuration == null)
            {
                configuration = new Config();
                configuration.appPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                Config.Save(configuration);
            }

            // Runs one refresh by hand so the counts and sizes already hold values before the
            // first tick. PropertyChanged has no subscribers yet, so the notifications raised here
            // do nothing.
            Timer(null, null);

            // The skin path stored in configuration is loaded as a merged dictionary before
            // InitializeComponent, so resources the XAML refers to by key are already present when
            // the window is built.
            rd = new ResourceDictionary() { Source = new Uri(configuration.skin, UriKind.RelativeOrAbsolute) };
            Application.Current.Resources.MergedDictionaries.Add(rd);

            // Setting the data context before InitializeComponent lets the XAML bindings resolve
            // against this window's properties as soon as they are created.
            this.DataContext = this;
            // As a band aid put we put this under a try catch so we can propogate errors.
            try
            {
                // A failure while building the XAML goes to DramezaException.Handle instead of
                // ending the app, so the window can still open partly built.
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DramezaException.Handle(ex);
            }

            // Fades the splash over one second once the window has been built.
            splashScreen.Close(TimeSpan.FromSeconds(1));

            // Create timer and set it's properties
            timer = new DispatcherTimer();
            // Timer is used both as the tick handler and as the direct call above, which is why it
            // takes the usual sender and event-argument parameters.
            timer.Tick += new EventHandler(Timer);
            timer.Interval = new TimeSpan(0, 0, 5);
            timer.Start();
            // Raised after InitializeComponent so that the status binding, which now exists, reads
            // the current service status.
            OnPropertyChanged("ServiceStatus");
        }

        /// <summary>
        /// Runs once the window has loaded: it shows the application version and, if enabled in the
        /// settings, queries for a newer one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            version.Content = Version.name;

            // Check for new version
            if (configuration.versionCheck == true)
            {
                // The request is synchronous, so the window does not respond until the server
                // answers or the request fails.
                CheckNewestVersion();
            }
        }

        /// <summary>
        /// Sends a GET request, reads the whole body as a string and deserializes it into an
        /// IVersion. Any failure, such as no network, a bad status or unreadable JSON, is caught
        /// and passed to DramezaException.Handle, so startup carries on.
        /// </summary>
        public void CheckNewestVersion()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://api.mediasorter.example/v2/version");
                request.Method = "GET";

                request.ContentType = "application/json; charset=utf-8";

                var response = (HttpWebResponse)request.GetResponse();
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    var r = sr.ReadToEnd();
                    var js = new JavaScriptSerializer();

                    IVersion ver = js.Deserialize<IVersion>(r);

                    // The check is plain string inequality, so any difference from Version.name,
                    // not only a higher number, opens the update dialog.
                    if (ver.version != Version.name)
                    {
                        // ShowDialog is modal and blocks until the user closes the update window.
                        UpdateWindow updateWindow = new UpdateWindow(ver.version, ver.published);
                        updateWindow.ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                DramezaException.Handle(ex);
            }
        }

        /// <summary>
        /// Periodic refresh, also called once from the constructor. It refreshes the directory
        /// data, saves only when a setter or handler set toSave, then recomputes the statistics
        /// shown in the window.
        /// </summary>
        private void Timer(object sender, EventArgs e)
        {
            configuration = Config.DirectoryRefresh(configuration);
            // Clearing toSave after a save means a change is written once, on the next tick after
            // it was made, rather than on every tick.
            if (configuration.toSave == true)
            {
                Config.Save(configuration);
                configuration.toSave = false;
            }
            // ServiceStatus has no stored value to set; raising the notification makes the binding
            // call service.GetStatus again, so the label follows changes made from outside this
            // window.
            OnPropertyChanged("ServiceStatus");

            // Movie/Series count
            int mcount = 0;
            // The count is the sum of item.Count over every movie directory; for example two
            // directories with counts 3 and 4 give MoviesCount 7. An empty list gives 0.
            foreach (var item in configuration.mFileNames)
            {
                mcount = mcount + item.Count;
            }
            MoviesCount = mcount;
            int scount = 0;
            foreach (var item in configuration.sFileNames)
            {
                scount = scount + item.Count;
            }
            SeriesCount = scount;

            // Movie/Series size
            {
                // Sizes are summed as raw longs and formatted only at the end, so TotalSize below
                // adds the exact byte totals rather than two formatted strings.
                long msize = 0;
                foreach (var item in configuration.mFileNames)
                {
                    // Each pass walks every configured directory through
                    // FileSystem.DirectoryLongSize, so this work repeats every five seconds on the
                    // UI thread.
                    msize = msize + FileSystem.DirectoryLongSize(item.Name);
                }
                MoviesSize = (FileSystem.BeautifySize(msize));

                {
                    long ssize = 0;
                    foreach (var item in configuration.sFileNames)
                    {
                        ssize = ssize + FileSystem.DirectoryLongSize(item.Name);
                    }
                    SeriesSize = (FileSystem.BeautifySize(ssize));
                    // TotalCount is built from the two properties set just above, so it must stay
                    // after them.
                    TotalCount = MoviesCount + SeriesCount;
                    TotalSize = (FileSystem.BeautifySize(msize + ssize));
                }
            }
        }

        private string _serviceStatus;
        public string ServiceStatus
        {
            get
            {
                // Reads the status from the service on every get; the setter's backing field is
                // not used for the value returned here.
                return service.GetStatus();
            }
            set
            {
                _serviceStatus = value;
                OnPropertyChanged("ServiceStatus");
            }
        }

        private int _moviesCount;
        public int MoviesCount
        {
            get
            {
                return _moviesCount;
            }
            set
            {
                _moviesCount = value;
                OnPropertyChanged("MoviesCount");
            }
        }

        private string _moviesSize;
        public string MoviesSize
        {
            get
            {
                return _moviesSize;
            }
            set
            {
                _moviesSize = value;
                OnPropertyChanged("MoviesSize");
            }
        }

        private int _seriesCount;
        public int SeriesCount
        {
            get
            {
                return _seriesCount;
            }
            set
            {
                _seriesCount = value;
                OnPropertyChanged("SeriesCount");
            }
        }

        private string _seriesSize;
        public string SeriesSize
        {
            get
            {
                return _seriesSize;
            }
            set
            {
                _seriesSize = value;
                OnPropertyChanged("SeriesSize");
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get
            {
                return _totalCount;
            }
            set
            {
                _totalCount = value;
                OnPropertyChanged("TotalCount");
            }
        }

        private string _totalSize;
        public string TotalSize
        {
            get
            {
                return _totalSize;
            }
            set
            {
                _totalSize = value;
                OnPropertyChanged("TotalSize");
            }
        }

        /// <summary>
        /// Movie directory list bound to the settings tab. Every read runs Config.DirectoryRefresh
        /// first, so each time the binding reads the list it gets refreshed data.
        /// </summary>
        public ObservableCollection<DirectoryLocation> FileNames
        {
            get
            {
                configuration = Config.DirectoryRefresh(configuration);
                return configuration.mFileNames;
            }

            set
            {
                // The new list is stored before the refresh, so the refresh works on the
                // collection just assigned.
                configuration.mFileNames = value;
                configuration = Config.DirectoryRefresh(configuration);
                OnPropertyChanged("FileNames");
            }
        }

        /// <summary>
        /// Same pattern as FileNames, for the series directory list.
        /// </summary>
        public ObservableCollection<DirectoryLocation> FileShowsNames
        {
            get
            {
                configuration = Config.DirectoryRefresh(configuration);
                return configuration.sFileNames;
            }

            set
            {
                configuration.sFileNames = value;
                configuration = Config.DirectoryRefresh(configuration);
                OnPropertyChanged("FileShowsNames");
            }
        }

        /// <summary>
        /// Whether movie folders are renamed; the two folder sub-options below depend on it.
        /// </summary>
        public bool MovieRenameFolders
        {
            get { return configuration.mRenameFolders; }
            set
            {
                configuration.mRenameFolders = value;
                // Turning the main option off also clears both sub-options through their setters,
                // which raise their own change notifications so the dependent checkboxes update.
                if (value == false)
                {
                    MovieRenameSortFolders = false;
                    MovieRenameMarkFolders = false;
                }
                configuration.toSave = true;
            }
        }

        public bool MovieRenameSortFolders
        {
            // Reports true only when both flags are set; for example sort true with folder
            // renaming false reads as false, even though the stored sort flag stays true.
            get { return configuration.mRenameSortFolders == true && configuration.mRenameFolders == true; }
            set
            {
                configuration.mRenameSortFolders = value;
                OnPropertyChanged("MovieRenameSortFolders");
                configuration.toSave = true;
            }
        }

        public bool MovieRenameMarkFolders
        {
            // Same rule as the sort option: true only while folder renaming is also on.
            get { return configuration.mRenameMarksFolders == true && configuration.mRenameFolders == true; }
            set
            {
                configuration.mRenameMarksFolders = value;
                OnPropertyChanged("MovieRenameMarkFolders");
                configuration.toSave = true;
            }
        }

        /// <summary>
        /// This and the simple settings that follow write one configuration field and set toSave,
        /// so the next timer tick saves them. They raise no change notification of their own.
        /// </summary>
        public bool MovieRenameFiles
        {
            get { return configuration.mRenameFiles; }
            set
            {
                configuration.mRenameFiles = value;
                configuration.toSave = true;
            }
        }

        public bool MovieMoveSeparateFiles
        {
            get { return configuration.mMoveSeparateFiles; }
            set
            {
                configuration.mMoveSeparateFiles = value;
                configuration.toSave = true;
            }
        }

        public bool MovieArtworkFolder
        {
            get { return configuration.mArtworkFolder; }
            set
            {
                configuration.mArtworkFolder = value;
                configuration.toSave = true;
            }
        }

        /// <summary>
        /// Series version of MovieRenameFolders; turning it off also clears the two series
        /// sub-options.
        /// </summary>
        public bool SerieRenameFolders
        {
            get { return configuration.sRenameFolders; }
            set
            {
                configuration.sRenameFolders = value;
                if (value == false)
                {
                    SerieRenameSortFolders = false;
                    SerieRenameMarkFolders = false;
                }
                configuration.toSave = true;
            }
        }

        public bool SerieRenameSortFolders
        {
            // True only when both the sort flag and series folder renaming are set.
            get { return configuration.sRenameSortFolders == true && configuration.sRenameFolders == true; }
            set
            {
                configuration.sRenameSortFolders = value;
                OnPropertyChanged("SerieRenameSortFolders");
                configuration.toSave = true;
            }
        }

        public bool SerieRenameMarkFolders
        {
            // True only when both the mark flag and series folder renaming are set.
            get { return configuration.sRenameMarksFolders == true && configuration.sRenameFolders == true; }
            set
            {
                configuration.sRenameMarksFolders = value;
                OnPropertyChanged("SerieRenameMarkFolders");
                configuration.toSave = true;
            }
        }

        public bool SerieSeasonFolders
        {
            get { return configuration.sSeasonFolders; }
            set
            {
                configuration.sSeasonFolders = value;
                configuration.toSave = true;
            }
        }

        public bool SerieRenameFiles
        {
            get { return configuration.sRenameFiles; }
            set
            {
                configuration.sRenameFiles = value;
                configuration.toSave = true;
            }
        }

        public bool SerieMoveSeparateFiles
        {
            get { return configuration.sMoveSeparateFiles; }
            set
            {
                configuration.sMoveSeparateFiles = value;
                configuration.toSave = true;
            }
        }

        public bool SerieArtworkFolder
        {
            get { return configuration.sArtworkFolder; }
            set
            {
                configuration.sArtworkFolder = value;
                configuration.toSave = true;
            }
        }

        public bool MetaWmcMovies
        {
            get { return configuration.metaWmcMovies; }
            set
            {
                configuration.metaWmcMovies = value;
                configuration.toSave = true;
            }
        }

        public bool MetaWmcSeries
        {
            get { return configuration.metaWmcSeries; }
            set
            {
                configuration.metaWmcSeries = value;
                configuration.toSave = true;
            }
        }

        public bool MetaXbmcMovies
        {
            get { return configuration.metaXbmcMovies; }
            set
            {
                configuration.metaXbmcMovies = value;
                configuration.toSave = true;
            }
        }

        public bool MetaXbmcSeries
        {
            get { return configuration.metaXbmcSeries; }
            set
            {
                configuration.metaXbmcSeries = value;
                configuration.toSave = true;
            }
        }

        /// <summary>
        /// Read by Window_Loaded on the next start; changing it here does not start or stop a check
        /// in the running window.
        /// </summary>
        public bool VersionCheck
        {
            get { return configuration.versionCheck; }
            set
            {
                configuration.versionCheck = value;
                configuration.toSave = true;
            }
        }

        // Close Button
        private void CloseIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Refreshes and saves right away instead of waiting for toSave and the next tick, so
            // changes made since the last tick, including the skin choice, are written before the
            // window closes.
            configuration = Config.DirectoryRefresh(configuration);
            Config.Save(configuration);
            Close();
        }

        // Minimize Button
        private void MinimizeICon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        // Drag
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so other buttons are ignored
            // here.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        // ---------------------------------- Settings Tab

        // Add Movie Directory Path
        private void buttonMovieDirectoryAdd_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder picker is disposable, so the using block releases it after the
            // dialog closes.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                // Compares the enum name, so only the OK result adds a directory; Cancel or
                // closing the dialog leaves the list unchanged.
                if (result.ToString() == "OK")
                {
                    // The folder is added to the movie list marked "movie", then the configuration
                    // is saved at once and also marked dirty, so the next tick saves it again.
                    configuration.mFileNames.Add(new DirectoryLocation(dialog.SelectedPath, "movie"));
                    Config.Save(configuration);
                    configuration.toSave = true;
                }
            }
        }

        // Remove Movie Directory Path
        private void buttonMovieDirectoryRemove_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which the check below rejects. The
            // index is used directly as the position in mFileNames.
            int index = movieDirectoryList.SelectedIndex;
            if (index >= 0)
            {
                configuration.mFileNames.RemoveAt(index);
                Config.Save(configuration);
                configuration.toSave = true;
            }
        }

        // Add Series Directory Path
        private void buttonSerieDirectoryAdd_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                if (result.ToString() == "OK")
                {
                    // Same as the movie handler, but the folder goes to the series list marked
                    // "serie".
                    configuration.sFileNames.Add(new DirectoryLocation(dialog.SelectedPath, "serie"));
                    Config.Save(configuration);
                    configuration.toSave = true;
                }
            }
        }

        // Remove Series Directory Path
        private void buttonSerieDirectoryRemove_Click(object sender, RoutedEventArgs e)
        {
            // Uses the series list's selection as the position in sFileNames; -1 means no
            // selection and nothing is removed.
            int index = seriesDirectoryList.SelectedIndex;
            if (index >= 0)
            {
                configuration.sFileNames.RemoveAt(index);
                Config.Save(configuration);
                configuration.toSave = true;
            }
        }

        // ---------------------------------- Miscellaneous Tab

        // Donate button
        private void buttonDonate_Click(object sender, RoutedEventArgs e)
        {
            // Passing the address to Process.Start opens it with the system's default handler,
            // normally the web browser.
            Process.Start("http://www.mediasorter.example/donate");
        }

        private void buttonHomepage_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.mediasorter.example/");
        }

        private void buttonLike_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.facebook.com/example");
        }

        // ----------- Labels

        private void labelStatus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles on the status text: exactly "Running" stops the service, and any other
            // status starts it.
            if (service.GetStatus() == "Running")
            {
                service.Stop();
            }
            else
            {
                service.Start();
            }
            // Makes the status label read the service status again after the toggle.
            OnPropertyChanged("ServiceStatus");
        }
        // ---------------------------------- SKINS

        private void labelSkinDarkOrange_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Removing the current dictionary first keeps the skins from stacking, since a later
            // merged dictionary would override keys from an earlier one.
            Application.Current.Resources.MergedDictionaries.Remove(rd);

            rd = new ResourceDictionary() { Source = new Uri("Skins/DarkOrange.xaml", UriKind.RelativeOrAbsolute) };
            Application.Current.Resources.MergedDictionaries.Add(rd);
            // The path is kept in configuration but toSave is not set, so it is written by the
            // next save from another change or by the close button.
            configuration.skin = "Skins/DarkOrange.xaml";
        }

        /// <summary>
        /// Same swap as the dark orange skin, using the dark green dictionary.
        /// </summary>
        private void labelSkinDarkGreen_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Resources.MergedDictionaries.Remove(rd);

            rd = new ResourceDictionary() { Source = new Uri("Skins/DarkGreen.xaml", UriKind.RelativeOrAbsolute) };
            Application.Current.Resources.MergedDictionaries.Add(rd);
            configuration.skin = "Skins/DarkGreen.xaml";
        }

        /// <summary>
        /// Same swap, using the light blue dictionary.
        /// </summary>
        private void labelSkinLightBlue_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Resources.MergedDictionaries.Remove(rd);

            rd = new ResourceDictionary() { Source = new Uri("Skins/LightBlue.xaml", UriKind.RelativeOrAbsolute) };
            Application.Current.Resources.MergedDictionaries.Add(rd);
            configuration.skin = "Skins/LightBlue.xaml";
        }

        // ----------------------------------- Misc

        private void buttonClearMeta_Click(object sender, RoutedEventArgs e)
        {
            // Walks every file under each movie and series directory, including subfolders, and
            // deletes those FileSystem.FileIsMeta reports as metadata. The label change is only
            // drawn once the handler returns, since everything here runs on the UI thread.
            buttonClearMeta.Content = "Clearing...";
            try
            {
                foreach (var item in configuration.mFileNames)
                {
                    // A missing root directory is skipped so the remaining directories are still
                    // cleared; any other exception leaves the whole outer try and ends the
                    // clearing.
                    try
                    {
                        string[] filePaths = Directory.GetFiles(item.Name, "*", SearchOption.AllDirectories);
                        foreach (string filePath in filePaths)
                        {
                            if (FileSystem.FileIsMeta(filePath))
                            {
                                FileSystem.FileDelete(filePath);
                            }
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                }
                foreach (var item in configuration.sFileNames)
                {
                    try
                    {
                        // Same per-directory pass for the series folders, with missing roots
                        // skipped in the same way.
                        string[] filePaths = Directory.GetFiles(item.Name, "*", SearchOption.AllDirectories);
                        foreach (string filePath in filePaths)
                        {
                            if (FileSystem.FileIsMeta(filePath))
                            {
                                FileSystem.FileDelete(filePath);
                            }
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs whether the pass finished or stopped early, so the button label is always
                // restored.
                buttonClearMeta.Content = "Clear all metadata";
            }
        }

        #region PropertyNotification

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name. When nothing has subscribed yet, as during
        /// the constructor's first refresh, the check makes the call do nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
