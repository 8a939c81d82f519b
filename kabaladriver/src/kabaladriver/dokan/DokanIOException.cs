/*
 * An exception that carries an NtStatus and a message for the drive layer, in its own properties.
 */
using DokanNet;
using System;

namespace kabaladriver.dokan
{
    class DokanIOException : Exception
    {

        public DokanIOException(NtStatus DokanStatus, String DokanMsg)
        {
            this.DokanStatus = DokanStatus;
            this.DokanMsg = DokanMsg;
        }
        public NtStatus DokanStatus { get; set; }
        public String DokanMsg { get; set; }
    }
}
