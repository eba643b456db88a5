/*
 * Returns the executing assembly's folder with its trailing backslash, so file names can be
 * appended directly.
 */
using System;
using System.Reflection;

namespace DRAMEVAN.Utils.CE.Misc
{
    public static class cApp
    {

        public static string GetAppPath()
        {
            string asmPath = Assembly.GetExecutingAssembly().GetName().CodeBase;
            asmPath = asmPath.Substring(0, asmPath.LastIndexOf("\\") + 1);
            return asmPath;
        }
    }
}
