/*
 * Exposes one shared helper that opens the MFWCTX virtual channel on the current session and reads
 * from it on a background thread. GetDefault creates the instance on its first call. The libPath
 * overload also registers a resolver for MFWCtxServerChannel.dll in that folder before creating
 * the instance. ReceiveLoop passes every non-empty string it reads to the DataReceived
 * subscribers, and those calls run on the reader thread rather than the caller's.
 */
namespace WrapperServerChannelInterface
{
    using MFWCtxServerChannel;
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public sealed class VirtualChannelHelper
    {
        private EventHandler<DataReceivedEventArgs> dataReceivedHandlers;
        private static VirtualChannelHelper _instance;
        private VirtualChannel channel;
        private Thread thReceiveLoop;
        private const string ChannelName = "MFWCTX";

        private VirtualChannelHelper()
        {
            this.channel = new VirtualChannel(-1 /* current session */, ChannelName);
            this.thReceiveLoop = new Thread(new ThreadStart(this.ReceiveLoop));
            // As a background thread, the reader does not keep the process alive once all
            // foreground threads have ended.
            this.thReceiveLoop.IsBackground = true;
            this.thReceiveLoop.Start();
        }

        private void ReceiveLoop()
        {
            string data;
            while ((data = this.channel.ReadData()) != "@&*$") // the channel's marker for an invalid handle
            {
                // Empty reads are skipped without raising the event, and the loop keeps reading.
                if (data.Length != 0)
                {
                    this.RaiseDataReceivedEvent(new DataReceivedEventArgs(data));
                }
            }
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived
        {
            // Synchronized locks the instance, so concurrent add and remove calls cannot overwrite
            // each other's change to the delegate list.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.dataReceivedHandlers = (EventHandler<DataReceivedEventArgs>)Delegate.Combine(this.dataReceivedHandlers, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.dataReceivedHandlers = (EventHandler<DataReceivedEventArgs>)Delegate.Remove(this.dataReceivedHandlers, value);
            }
        }

        /// <summary>
        /// Unlike RaiseDataReceivedEvent, this lets the caller choose the sender passed to
        /// subscribers.
        /// </summary>
        protected void raise_DataReceived(object sender, DataReceivedEventArgs e)
        {
            EventHandler<DataReceivedEventArgs> handler = this.dataReceivedHandlers;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private void RaiseDataReceivedEvent(DataReceivedEventArgs e)
        {
            // Copying to a local first means a remove that runs between the null check and the
            // call cannot leave a null delegate to invoke.
            EventHandler<DataReceivedEventArgs> handler = this.dataReceivedHandlers;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public static VirtualChannelHelper GetDefault(string libPath)
        {
            // The file name is appended with no separator, so libPath must end with one. The path
            // is overwritten on each call, so the latest libPath is the one used for later
            // resolutions.
            VirtualChannelAssemblyLoader.path = libPath + "MFWCtxServerChannel.dll";
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(VirtualChannelAssemblyLoader.MyHandler);
            // Later calls return the existing instance and do not open the channel again.
            if (_instance == null)
            {
                _instance = new VirtualChannelHelper();
            }
            return _instance;
        }

        public static VirtualChannelHelper GetDefault()
        {
            if (_instance == null)
            {
                _instance = new VirtualChannelHelper();
            }
            return _instance;
        }
    }
}
