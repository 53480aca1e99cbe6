using System;
using System.Linq;
using System.ServiceProcess;

namespace IxraLix.App
{
    public static class Program
    {
        // "--service": run as the Windows service, which starts this same program with "--session-host --session=N".
        // Any other start (none, --session-host, --autostart --minimized) runs the host in the background.
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("--service", StringComparer.OrdinalIgnoreCase))
            {
                ServiceBase.Run(new IxraLixWindowsService());
                return;
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
