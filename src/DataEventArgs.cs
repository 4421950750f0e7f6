using System;
using System.Net;

namespace LanreLor.Mail.Smtp
{
    /// <summary>
    /// Object to capture the event arguments on a Data type event
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        private IPAddress _ipRemote;
        private String _data;

        /// <summary>
        /// Object constructor
        /// </summary>
        public DataEventArgs()
        {
            this._ipRemote = null;
            this._data = null;
        }

        /// <summary>
        /// Object constructor for event args.
        /// </summary>
        /// <param name="IPAddress">Sets the remote IP Address</param>
        /// <param name="Data">Set the packet information for this Data event</param>
        public DataEventArgs(IPAddress IPAddress, string Data)
        {
            this._ipRemote = IPAddress;
            this._data = Data;
        }

        /// <summary>
        /// Method to get the remote IP Address in the communication packet
        /// </summary>
        public String RemoteIP
        {
            // Only read this when an address was passed to the constructor. The parameterless
            // constructor leaves the field null.
            get { return this._ipRemote.ToString(); }
        }

        /// <summary>
        /// Method to get the packet data for this Data event
        /// </summary>
        public String Text
        {
            // Can be null: Connect raises DataRecieved before checking for a lost connection. Text
            // from WriteLine includes the trailing CRLF.
            get { return this._data; }
        }
    }
}
