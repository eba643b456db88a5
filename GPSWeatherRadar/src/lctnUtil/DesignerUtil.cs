/*
 * Tells design time from run time by looking at how the upper-cased full name of the assembly that
 * defines int ends. Each method checks for its own fixed suffix, and both return false when that
 * name matches neither.
 */
using System.Reflection;

namespace lctnUtil
{
    public class DesignerUtil
    {
        public static bool IsDesignTime()
        {
            Assembly coreLibrary = typeof(int).Assembly;
            if (coreLibrary != null && 
                coreLibrary.FullName.ToUpper().EndsWith("B77A5C561934E089"))
            { // we are running at DT
                return true;
            }
            return false;
        }
        public static bool IsRunTime()
        {
            Assembly coreLibrary = typeof(int).Assembly;
            if (coreLibrary != null &&
                coreLibrary.FullName.ToUpper().EndsWith("969DB8053D3322AC"))
            { //we are running at RT
                return true;
            }
            return false;
        }

    }
}
