using System;

namespace Garvifen.BusinessObjects
{
    /// <summary>
    /// One Kiosk API address.
    /// </summary>
    public class Address
    {
        public Address(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        /// <summary>
        /// Null while it has not been tried yet.
        /// </summary>
        public bool? Reachable { get; set; }

        /// <summary>
        /// Minutes after the last success before this address is tried again.
        /// </summary>
        public int? ConnectAfter { get; set; }
    }
}
