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

        public event EventHandler<DataReceivedEventArgs> DataReceived
        {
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
            EventHandler<DataReceivedEventArgs> t = this.dataReceivedHandlers;
            if (t != null)
            {
                t(this, e);
            }
        }

        public static VirtualChannelHelper GetDefault(string libPath)
        {
            VirtualChannelAssemblyLoader.path = libPath + "MFWCtxServerChannel.dll";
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
