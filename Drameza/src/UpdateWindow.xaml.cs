using System.Windows;

namespace Drameza
{
    /// <summary>
    /// Shows the newer version that the version check found.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        public UpdateWindow(string version, string published)
        {
            InitializeComponent();
            this.version.Content = version;
            this.published.Content = published;
        }
    }
}
