/*
 * Supplies fixed application values: the base directory, a config folder under it, the version
 * string shown by GetSysInfo, and an embedded-resource name prefix.
 */
using System;

namespace  parkMonitor.model
{
    public class SysConst
    {
        public static String rootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static String configPath()
        {
            return SysConst.rootPath() + "/config/";
        }

        public static String version()
        {
            return "1.0.0";
        }

        public static string inlineResPath()
        {
            return "parkMonitor.resource.inlineRes.";
        }
    }
}
