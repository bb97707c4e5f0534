/*
 * Carries one received string to DataReceived subscribers. The string is set once by the internal
 * constructor and is only read after that.
 */
namespace WrapperServerChannelInterface
{
    using System;

    public class DataReceivedEventArgs : EventArgs
    {
        private string data;

        internal DataReceivedEventArgs(string data)
        {
            this.data = data;
        }

        public string Data
        {
            get
            {
                return this.data;
            }
        }
    }
}
