using System;
using System.Reflection;
using System.Windows.Forms;

[assembly: AssemblyTitle("GPS WR")]
[assembly: AssemblyVersion("1.0.0.0")]

namespace DRAMEVAN.Apps.CE.GPSWeatherRadar
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            frmRadar radar = new frmRadar();
            // A cancelled first run closes the form while it is being built.
            if (!radar.IsDisposed)
            {
                Application.Run(radar);
            }
        }
    }
}
