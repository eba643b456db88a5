/*
 * Gathers small device helpers: reading the default browser command from the registry, writing
 * machine-wide registry values, UTF-8 conversions with argument checks, pass-throughs to
 * Activation, and DpiHelper, which scales pixel sizes by the display's horizontal DPI relative to
 * 96.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using DRAMEVAN.Utils.CE.Web;


namespace DRAMEVAN.Utils.CE.Misc
{
    public static class Misc
    {

        /// <summary>
        /// Gets Default Browser registry path
        /// </summary>
        public static string GetDefaultBrowserPath()
        {
            string key = @"http\shell\open\command";
            RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey(key, false);
            // With no key or no command there is no browser path: an empty one.
            if (registryKey == null)
            {
                return string.Empty;
            }

            // The unnamed default value holds the command line; the string.Empty fallback keeps
            // value non-null when it is absent.
            string value = (string)registryKey.GetValue(null, string.Empty);
            registryKey.Close();
            
            //Get only executable path
            if (value.IndexOf('"') > -1)
            {
                // A quoted executable is taken from between the first pair of quotes, e.g.
                // "\Program Files\browser.exe" %1 gives \Program Files\browser.exe; otherwise the
                // text before the first space is used.
                value = value.Split('"')[1];
            }
            else
            {
                if (value.IndexOf(' ') > -1)
                {
                    value = value.Split(' ')[0];
                }                
            }
            return value;
        }

        /// <summary>
        /// Writes to registry with key, name and specified value and value kind
        /// </summary>
        public static void WriteToRegistryHKLM(string key, string name, object value, RegistryValueKind type)
        {
            // The key is opened for writing but never created, so a missing key makes the call do
            // nothing.
            RegistryKey localKey = Registry.LocalMachine.OpenSubKey(key, true); 
            if (localKey != null)
            {
                localKey.SetValue(name, value, type); 
                localKey.Close();
            }
        }

        #region UTF Encoding
        public static byte[] StrToByteArrayUTF8(string str)
        {
            // An empty string is rejected with the same ArgumentNullException as null.
            if (String.IsNullOrEmpty(str))
            {
                throw new ArgumentNullException("str");
            }
            return Encoding.UTF8.GetBytes(str);
        }

        public static String ByteArrayToStrUTF8(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            // An empty array gives an empty string.
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        #endregion

        public static bool ActivationEnabled()
        {           
            return Activation.ActivationEnabled();
        }

        public static bool Activate(string email, string key, out string msg)
        {
            return Activation.Activate(email, key, out msg);
        }

        public static string DfltKey()
        {
            return "00000000-0000-0000-0000-000000000000";
        }
    }


    public static class DpiHelper
    {
        /// <summary>
        /// Read once when the class is first used, from GetDeviceCaps with a null device context,
        /// so later DPI changes are not picked up.
        /// </summary>
        private static int dpi = SafeNativeMethods.GetDeviceCaps(IntPtr.Zero, (int)DeviceCap.LOGPIXELSX);

        public static int Scale(int x)
        {
            // Multiplying before dividing keeps precision, and the result truncates: at 192 DPI
            // Scale(10) is 20, at 131 DPI 1310 / 96 gives 13.
            return x * dpi / 96;
        }

        public static int UnScale(int x)
        {
            // The inverse of Scale up to truncation: at 192 DPI UnScale(20) is 10.
            return x * 96 / dpi;
        }

        public static bool IsRegularDpi
        {
            get
            {
                if (dpi == 96)
                    return true;
                else 
                    return false;
            }
        }

        private enum DeviceCap
        {
            LOGPIXELSX = 88,
            LOGPIXELSY = 90
        }

        private class SafeNativeMethods
        {
            [DllImport("coredll.dll")]
            internal static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        }
    }
}
