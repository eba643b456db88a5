/*
 * Shared test setup. ProgramFiles resets the program's data files and the web proxy before each
 * test that derives from it, and GpsPorts gives each GPS test its own serial line. The proxy
 * server starts once per process, and its port is kept in a static field for every later test.
 * Field reads a non-public instance field by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using DRAMEVAN.Utils.CE.Misc;

namespace Tests
{
    /// <summary>
    /// The program's files start afresh in the test folder, where the library reads and writes
    /// them, and web requests go to the stub server.
    /// </summary>
    public abstract class ProgramFiles
    {
        /// <summary>
        /// Zero until the first test starts the server; after that it holds the server's port for
        /// the whole process.
        /// </summary>
        private static int _proxyPort;

        protected ProgramFiles()
        {
            // File.Delete does not throw for a missing file, so a folder that is already clean is
            // fine.
            foreach (string f in new[] { Paths.Locations, Paths.Custom, Paths.RadarImage, Paths.RadarImageMap, "log.txt" })
            {
                File.Delete(f);
            }
            // Overwrites the config with the shipped gwr.config, four folders up, so settings
            // changed by one test do not reach the next.
            File.Copy("../../../../GPSWeatherRadar/gwr.config", Paths.Config, true);
            // Locking on the type lets tests run in parallel while only one of them starts the
            // server.
            lock (typeof(ProgramFiles))
            {
                if (_proxyPort == 0)
                {
                    // Port 0 lets the system pick a free port; the listener's local endpoint gives
                    // the port it picked.
                    _proxyPort = ((IPEndPoint)StandIns.Server.Start(0).LocalEndpoint).Port;
                }
            }
            // Every WebRequest that uses the default proxy then goes to the local server, whatever
            // host it names.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _proxyPort);
        }

        /// <summary>
        /// Only fields declared on the object's own runtime type are found; a missing name makes
        /// GetField return null, and GetValue then throws NullReferenceException.
        /// </summary>
        protected static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }

    /// <summary>
    /// A pseudo-terminal pair (socat): the program opens Port, the test writes to the receiver's
    /// end.
    /// </summary>
    public class GpsPorts : IDisposable
    {
        private Process _socat;
        private FileStream _receiver;
        public string Port;

        public GpsPorts()
        {
            // A fresh temp folder for each instance keeps the port paths of parallel tests apart;
            // the program opens a path ending in COM1.
            string dir = Path.Combine(Path.GetTempPath(), "gwr" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Port = Path.Combine(dir, "COM1");
            // socat joins two raw pseudo-terminals with echo off, one linked at Port and one at
            // receiver, so bytes written to one are read unchanged on the other.
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + dir + "/receiver") { UseShellExecute = false });
            // Waits, with no time limit, until socat has made the receiver link, since opening it
            // earlier would fail.
            while (!File.Exists(dir + "/receiver"))
            {
                Thread.Sleep(20);
            }
            _receiver = new FileStream(dir + "/receiver", FileMode.Open, FileAccess.Write);
        }

        public void Send(string text)
        {
            // ASCII bytes with a Flush after each write, so each Send reaches the line at once,
            // which the split-sentence test depends on.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
            _receiver.Write(data, 0, data.Length);
            _receiver.Flush();
        }

        public void Dispose()
        {
            // The write end is closed before socat is killed.
            _receiver.Dispose();
            _socat.Kill();
        }
    }
}
