/*
 * Holds one received mail message and pulls its header fields from the raw text. The sender and
 * remote address are set directly. Assigning Data also stamps the capture time and fills MessageId
 * and Subject. MessageId and Subject stay null until Data is assigned.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text.RegularExpressions;

namespace LanreLor.Mail.Smtp
{
    public class MessageEventArgs : EventArgs
    {
        private String _MessageId;
        private String _Subject;
        private String _From;
        private DateTime _DateCaptured;
        private StringCollection _To;
        private IPAddress _remoteIP;



        private String _Data;

        public MessageEventArgs()
        {
            this._From = null;
            // To starts as an empty collection so recipients can be added straight away without a
            // null check; duplicates are kept in the order they were added.
            this._To = new StringCollection();
            this._Data = null;
        }

        public String MessageId
        {
            get { return this._MessageId; }
        }
        public String Subject
        {
            get { return this._Subject; }
        }
        public String From
        {
            get { return this._From; }
            set { this._From = value; }
        }
        public DateTime DateCaptured
        {
            get { return this._DateCaptured; }
        }
        public StringCollection To
        {
            get { return this._To; }
        }
        public IPAddress CapturedFrom
        {
            get { return this._remoteIP; }
            set { this._remoteIP = value; }
        }
        public String Data
        {
            get { return this._Data; }
            set
            {
                this._Data = value;
                // DateCaptured is local time taken when Data is assigned, not when the message
                // arrived on the wire.
                this._DateCaptured = DateTime.Now;

                Match m;

                // Regex.Match throws on a null string, so Data must not be set to null. The greedy
                // capture runs to the last '>' on the header line, e.g. "Message-ID:
                // <abc@host>\r\n" gives "abc@host".
                m = Regex.Match(this._Data, @"message-id: <(?<id>.+)>", RegexOptions.IgnoreCase);

                if (m.Success)
                {
                    this._MessageId = m.Groups["id"].Value;
                }
                else
                {
                    // With no Message-ID header, a fresh GUID string is used, so MessageId is
                    // never null after Data is set.
                    this._MessageId = Guid.NewGuid().ToString();
                }
                // '.' does not match '\n', so the capture stops at that line's CRLF and keeps the
                // leading space, e.g. "Subject: Hi\r\n" gives " Hi"; without a match Subject keeps
                // its earlier value.
                m = Regex.Match(this._Data, @"subject:(?<subj>.+)\r\n", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    this._Subject = m.Groups["subj"].Value;
                }
            }
        }

    }
}
