/*
 * Loads the MFWCtxServerChannel assembly from the file named in path, and declines every other
 * assembly name by returning null.
 */
using System;
using System.Reflection;

internal class VirtualChannelAssemblyLoader
{
    public static string path;

    internal static Assembly MyHandler(object source, ResolveEventArgs e)
    {
        if (new AssemblyName(e.Name).Name != "MFWCtxServerChannel")
        {
            return null;
        }
        return Assembly.LoadFile(path);
    }
}
