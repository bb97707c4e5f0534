/*
 * Builds a client side on disk for the channel tests: Offer resets wfapi-client/<channel> with an
 * empty to-server folder, and Send drops one named message file into to-server.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The client end of the wfapi stand-in: the folder wfapi-client in the current directory.
static class Client
{
    public static string Offer(string channel)
    {
        string dir = Path.GetFullPath(Path.Combine("wfapi-client", channel));
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(Path.Combine(dir, "to-server"));
        return dir;
    }

    public static void Send(string channel, string name, string text)
    {
        string dir = Path.Combine("wfapi-client", channel, "to-server");
        // Writing to .part and then moving it lets the named file appear complete, so a reader
        // watching to-server never sees half a message.
        File.WriteAllText(Path.Combine(dir, ".part"), text);
        File.Move(Path.Combine(dir, ".part"), Path.Combine(dir, name));
    }
}
