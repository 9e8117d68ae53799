using System.Configuration.Install;
using System.Net.NetworkInformation;
using System.Windows;
using Drameza;
using System.ServiceProcess;
using Drameza.Helpers;
using Drameza.Classes;

namespace Drameza
{
    public partial class App : Application
    {
    }
}
