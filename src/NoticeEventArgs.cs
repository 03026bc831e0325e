/*
 * Carries a notice's type string and its key/value table to Notice subscribers; the indexer reads
 * straight from that table.
 */
using System;
using System.Collections;

namespace Python
{
    public class NoticeEventArgs : EventArgs
    {
        private string type;
        private Hashtable data;

        public NoticeEventArgs(string type, Hashtable data)
        {
            this.type = type;
            this.data = data;
        }

        public string Type
        {
            get
            {
                return this.type;
            }
        }

        public Hashtable Data
        {
            get
            {
                return this.data;
            }
        }

        /// <summary>
        /// Looks a key up in Data; Hashtable returns null for a missing key.
        /// </summary>
        public object this[object index]
        {
            get
            {
                return this.data[index];
            }
        }
    }
}
