using System;
using System.Reflection;

internal class VirtualChannelAssemblyLoader
{
    public static string path;

    internal static Assembly MyHandler(object source, ResolveEventArgs e)
    {
        return Assembly.LoadFile(path);
    }
}
