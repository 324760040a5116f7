using System;
using System.Threading;

namespace MicroscopeControl
{
    /// <summary>
    ///     The entry point. App.xaml is built as a page, so WPF generates no Main; this one takes the
    ///     named mutex first, so OnStartup knows whether another instance runs.
    /// </summary>
    public partial class App
    {
        [STAThread]
        public static void Main()
        {
            // Held until the program ends (or until a block exchange releases it to restart).
            using var appMutex = new Mutex(true, ApplicationDirectoryName, out var createdNew);
            var app = new App { IsFirstInstance = createdNew, AppMutex = appMutex };
            app.InitializeComponent();
            app.Run();
        }
    }
}
