/*
 * Tests VirtualChannelHelper in two ways. GetDefault returns one shared helper that raises
 * DataReceived, with itself as sender, for each message sent on MFWCTX. GetDefault(libPath) is
 * checked by running the example program as a child process in a temporary working directory,
 * passing the channel project's output folder as its argument and reading what it prints.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using WrapperServerChannelInterface;
using Xunit;

public class VirtualChannelHelperTests
{
    [Fact]
    public void GetDefaultGivesOneHelperThatRaisesEachMessageInOrderAndNothingOnATimeout()
    {
        // Offering first deletes any earlier MFWCTX folder, so files left over from another run
        // are not read as messages.
        Client.Offer("MFWCTX");
        VirtualChannelHelper helper = VirtualChannelHelper.GetDefault();
        Assert.Same(helper, VirtualChannelHelper.GetDefault());
        var received = new List<string>();
        var senders = new List<object>();
        var done = new ManualResetEventSlim();
        helper.DataReceived += (sender, e) =>
        {
            senders.Add(sender);
            received.Add(e.Data);
            // done is set only on the second message, so the wait below covers both before their
            // order is compared.
            if (received.Count == 2)
            {
                done.Set();
            }
        };
        Client.Send("MFWCTX", "1", "first");
        Client.Send("MFWCTX", "2", "second");
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { "first", "second" }, received);
        Assert.All(senders, sender => Assert.Same(helper, sender));
        // An idle read returns empty after about ten seconds (see VirtualChannelTests), so
        // sleeping 10.5 s lets one such read pass, and a count still at 2 shows an empty read
        // raises no event.
        Thread.Sleep(10500); // the next read times out
        Assert.Equal(2, received.Count);
    }

    // The test host carries MFWCtxServerChannel.dll, so GetDefault(libPath) is shown in the example,
    // which does not: it runs only when the helper loads the assembly from libPath.
    [Fact]
    public void GetDefaultWithLibPathLoadsTheChannelAssemblyFromThere()
    {
        // Assumes AppContext.BaseDirectory lies three folders below the test project, so output is
        // that build path, such as bin/Debug/<framework>, reused for the other projects.
        string output = Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "../../.."), AppContext.BaseDirectory);
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        string work = Directory.CreateTempSubdirectory().FullName;
        // The folder is made here rather than with Offer, because Offer works under the current
        // directory, which is not yet work.
        Directory.CreateDirectory(Path.Combine(work, "wfapi-client", "MFWCTX", "to-server"));
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = work,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(root, "example", output, "Example.dll"));
        start.ArgumentList.Add(Path.Combine(root, "MFWCtxServerChannel", output));
        // Lets the child find native libraries in the test output folder when it runs on Linux.
        start.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        // The example's own output must not hold the channel assembly, so a pass shows it was
        // loaded from the libPath argument.
        Assert.False(File.Exists(Path.Combine(root, "example", output, "MFWCtxServerChannel.dll")));
        using Process example = Process.Start(start);
        string current = Directory.GetCurrentDirectory();
        // Send uses relative paths, so the process-wide current directory is switched to work and
        // restored in finally.
        Directory.SetCurrentDirectory(work);
        try
        {
            Client.Send("MFWCTX", "1", "hello");
            Client.Send("MFWCTX", "2", "world");
            Assert.Equal("received: hello", example.StandardOutput.ReadLine());
            Assert.Equal("received: world", example.StandardOutput.ReadLine());
            // Closing standard input ends the example's Console.ReadLine, so it should exit within
            // the five seconds checked next.
            example.StandardInput.Close();
            Assert.True(example.WaitForExit(5000));
        }
        finally
        {
            Directory.SetCurrentDirectory(current);
            Directory.Delete(work, true);
        }
    }
}
