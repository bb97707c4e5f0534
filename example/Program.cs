// The calling program's part: opens the helper with the folder of MFWCtxServerChannel.dll (its first
// argument, ending in /) and prints each message the client sends, until Enter or the end of input.
using System;
using WrapperServerChannelInterface;

class Program
{
    static void Main(string[] args)
    {
        VirtualChannelHelper helper = VirtualChannelHelper.GetDefault(args[0]);
        helper.DataReceived += (sender, e) => Console.WriteLine("received: " + e.Data);
        Console.ReadLine();
    }
}
