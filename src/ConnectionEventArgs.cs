using System;
using System.Net;

namespace LanreLor.Mail.Smtp
{
    /// <summary>
    /// Object to capture the event arguments on a Connect type event
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        private IPAddress _ipRemote;

        /// <summary>
        /// Object constructor
        /// </summary>
        public ConnectionEventArgs()
        {
            this._ipRemote = null;
        }
        /// <summary>
        /// Object constructor.
        /// </summary>
        /// <param name="IPAddress">Sets the remote connected IP Address in the instnatiated object</param>
        public ConnectionEventArgs(IPAddress IPAddress)
        {
            this._ipRemote = IPAddress;
        }
        /// <summary>
        /// Method to get the remote connected IP Address
        /// </summary>
        public String RemoteIP
        {
            // Only read this when an address was passed to the constructor. The parameterless
            // constructor leaves the field null, and ToString on it then throws.
            get { return this._ipRemote.ToString(); }
        }
    }
}
