/*
 * Exercises VirtualChannel against the folder-based client under wfapi-client, with each test
 * offering its own channel name so the folders do not collide. It covers opening, client data,
 * reads in order, the empty result on timeout and the marker after closing, appending writes,
 * purging each direction, logoff, and a debug log that appears only when a marker file exists.
 * Failures are checked through error codes in exception messages or in return values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using MFWCtxServerChannel;
using Xunit;

public class VirtualChannelTests
{
    [Fact]
    public void OpenTrimsTheNameAndKeepsTheSession()
    {
        Client.Offer("OPEN");
        // The name is given with surrounding spaces, and Name comes back trimmed.
        using var channel = new VirtualChannel(3, "  OPEN ");
        Assert.Equal(3, channel.SessionId);
        Assert.Equal("OPEN", channel.Name);
    }

    [Fact]
    public void OpenFailsOnNullNameAndOnAChannelTheClientDoesNotOffer()
    {
        Assert.Throws<ArgumentNullException>(() => new VirtualChannel(-1, null));
        // A name the client does not offer raises the same exception type as null, told apart by
        // error code 2 in its message.
        var e = Assert.Throws<ArgumentNullException>(() => new VirtualChannel(-1, "ABSENT"));
        Assert.Contains("error code 2", e.Message);
    }

    [Fact]
    public void QueryClientDataReturnsWhatTheClientSent()
    {
        string dir = Client.Offer("QUERY");
        File.WriteAllBytes(Path.Combine(dir, "client-data"), new byte[] { 1, 2, 3 });
        using var channel = new VirtualChannel(-1, "QUERY");
        Assert.Equal(new byte[] { 1, 2, 3 }, channel.QueryClientData());
        // Once client-data is deleted, the next query fails with IOException carrying code 2, so
        // each call reads the file again.
        File.Delete(Path.Combine(dir, "client-data"));
        var e = Assert.Throws<IOException>(() => channel.QueryClientData());
        Assert.Contains("error code 2", e.Message);
    }

    [Fact]
    public void ReadDataReturnsMessagesInOrderThenTheMarkerOnceClosed()
    {
        Client.Offer("READ");
        // Not in a using, because Dispose is called partway through and ReadData is checked after
        // it.
        var channel = new VirtualChannel(-1, "READ");
        Client.Send("READ", "1", "first");
        Client.Send("READ", "2", "second");
        Assert.Equal("first", channel.ReadData());
        Assert.Equal("second", channel.ReadData());
        channel.Dispose();
        // After Dispose, ReadData returns the marker "@&*$" instead of throwing or waiting.
        Assert.Equal("@&*$", channel.ReadData());
    }

    [Fact]
    public void ReadDataReturnsEmptyWhenNothingCameWithinItsTimeout()
    {
        Client.Offer("IDLE");
        using var channel = new VirtualChannel(-1, "IDLE");
        var clock = Stopwatch.StartNew();
        Assert.Equal("", channel.ReadData());
        // The read waits close to ten seconds before returning empty; 9900 ms allows for some
        // timer slack.
        Assert.True(clock.ElapsedMilliseconds >= 9900);
    }

    [Fact]
    public void WriteDataSendsTheBytesInOrder()
    {
        string dir = Client.Offer("WRITE");
        using var channel = new VirtualChannel(-1, "WRITE");
        Assert.Equal(0, Write(channel, "one,"));
        Assert.Equal(0, Write(channel, "two"));
        // Both writes land in the single to-client file, appended in call order.
        Assert.Equal("one,two", File.ReadAllText(Path.Combine(dir, "to-client")));
    }

    [Fact]
    public void WriteDataFailsOnZeroBufferAndOnAClosedChannel()
    {
        Client.Offer("WRFAIL");
        var channel = new VirtualChannel(-1, "WRFAIL");
        Assert.Throws<ArgumentNullException>(() => channel.WriteData(IntPtr.Zero, 0));
        channel.Dispose();
        // Once the channel is closed, WriteData returns 6 instead of throwing.
        Assert.Equal(6, Write(channel, "lost"));
    }

    [Fact]
    public void PurgeBufferDropsUnreadInputOrUnsentOutput()
    {
        string dir = Client.Offer("PURGE");
        using var channel = new VirtualChannel(-1, "PURGE");
        Client.Send("PURGE", "1", "stale");
        Write(channel, "unsent");
        // true clears the unread files in to-server and leaves to-client untouched.
        channel.PurgeBuffer(true);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "to-server")));
        Assert.Equal("unsent", File.ReadAllText(Path.Combine(dir, "to-client")));
        // false empties to-client but leaves the file in place.
        channel.PurgeBuffer(false);
        Assert.Equal("", File.ReadAllText(Path.Combine(dir, "to-client")));
    }

    [Fact]
    public void CloseChannelLogsTheSessionOff()
    {
        Client.Offer("CLOSE");
        using var channel = new VirtualChannel(42, "CLOSE");
        // A nonzero result here goes with the session id being appended to
        // wfapi-client/logged-off, and afterwards even new input reads as the marker.
        Assert.NotEqual(0, channel.CloseChannel());
        Assert.Contains("42", File.ReadAllLines(Path.Combine("wfapi-client", "logged-off")));
        Client.Send("CLOSE", "1", "too late");
        Assert.Equal("@&*$", channel.ReadData());
    }

    [Fact]
    public void DebugLogIsWrittenOnlyWithTheMarkerFile()
    {
        string root = Directory.CreateTempSubdirectory().FullName; // holds the logs folder too: on Linux it stands beside ApplicationData
        string appData = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // On Linux this variable sets ApplicationData, so the log lands in the temporary tree; the
        // old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            string logDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + LogSubfolder();
            // For domain D, user U and process id 1234, the name is ServerVC_D_U1234_log.txt: no
            // separator comes before the id.
            string log = Path.Combine(logDir, "ServerVC_" + Environment.UserDomainName + "_" + Environment.UserName + Environment.ProcessId + "_log.txt");
            Directory.CreateDirectory(logDir);
            Client.Offer("LOG");

            // Without the marker file in logDir, opening and closing a channel must leave no log.
            new VirtualChannel(5, "LOG").CloseChannel();
            Assert.False(File.Exists(log));

            File.WriteAllText(Path.Combine(logDir, "citrix.debug"), "");
            new VirtualChannel(6, "LOG").CloseChannel();
            string[] lines = File.ReadAllLines(log);
            Assert.Contains(lines, line => line.EndsWith("virtual channel name is LOG"));
            // Every line starts with a time stamp [hh:mm:ss:fff], a tab and a space.
            Assert.All(lines, line => Assert.Matches(@"^\[\d\d:\d\d:\d\d:\d{3}\]\t ", line));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(root, true);
        }
    }

    // the subfolder that Logger.Initialize adds to ApplicationData: the first string its code loads (ldstr)
    static string LogSubfolder()
    {
        // Logger is found in the channel assembly by name through reflection.
        MethodInfo initialize = typeof(VirtualChannel).Assembly.GetType("MFWCtxServerChannel.Logger").GetMethod("Initialize");
        byte[] il = initialize.GetMethodBody().GetILAsByteArray();
        int ldstr = 0;
        // Finds opcode 0x72 whose four-byte little-endian token has top byte 0x70, the user-string
        // table; a token 0x70000001 is stored as 01 00 00 70.
        while (il[ldstr] != 0x72 || il[ldstr + 4] != 0x70)
        {
            ldstr++;
        }
        // Resolves that token back to the string literal that Initialize loads.
        return initialize.Module.ResolveString(BitConverter.ToInt32(il, ldstr + 1));
    }

    static int Write(VirtualChannel channel, string text)
    {
        // The ASCII byte count leaves out the trailing zero, so "one," sends 4 bytes.
        IntPtr buffer = Marshal.StringToHGlobalAnsi(text);
        try
        {
            return channel.WriteData(buffer, Encoding.ASCII.GetByteCount(text));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
