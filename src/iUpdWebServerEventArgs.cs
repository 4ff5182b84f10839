/*
 * Carries one text message as event data; the constructor stores it unchanged, even null, and
 * Message only reads it.
 */
using System;

namespace iUpdWebSrv
{
    public class iUpdWebServerEventArgs : EventArgs
    {
        private readonly string message;

        public string Message
        {
            get { return this.message; }
        }

        public iUpdWebServerEventArgs(string message)
        {
            this.message = message;
        }
    }
}
