// The stand-ins' command line:
//   serve <port>             the stub server (Server.cs) on 127.0.0.1, used as the HTTP proxy
//   gps <lat> <lon> [alt]    a GPS receiver (Gps.cs): NMEA sentences on standard output
//   registry <browser>       the registry values that Windows Mobile and its home screen hold
using System;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;

namespace StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "serve":
                    Server.Start(int.Parse(args[1]));
                    Thread.Sleep(Timeout.Infinite);
                    return 0;
                case "gps":
                    Gps.Run(Console.OpenStandardOutput(), double.Parse(args[1], CultureInfo.InvariantCulture),
                        double.Parse(args[2], CultureInfo.InvariantCulture),
                        args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) : 250);
                    return 0;
                case "registry":
                    // The port that the GPS Intermediate Driver shares, named as on the phone; the
                    // start links it to a GPS stand-in in the program's folder.
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\GPS Intermediate Driver\Multiplexer"))
                    {
                        key.SetValue("DriverInterface", "GPD0:");
                    }
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"http\shell\open\command"))
                    {
                        key.SetValue(null, "\"" + args[1] + "\" \"%1\"");
                    }
                    // The home screen's key, which the program writes its weather page into.
                    Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\CHome\TitaniumWeather\Page9").Close();
                    return 0;
            }
            Console.Error.WriteLine("usage: StandIns.exe serve <port> | gps <lat> <lon> [alt] | registry <browser>");
            return 2;
        }
    }
}
