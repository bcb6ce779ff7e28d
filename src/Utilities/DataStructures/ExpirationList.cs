/*
 * A list of items paired with expiry times, guarded by a lock on the list. A read returns only the
 * items whose time is still ahead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utilities.DataStructures
{
    /// <summary>
    /// Items that stay until their time runs out.
    /// </summary>
    public class ExpirationList<T> : IEnumerable<T>
    {
        private readonly List<KeyValuePair<T, DateTime>> _items = new List<KeyValuePair<T, DateTime>>();

        public List<T> GetValues()
        {
            // Expired pairs are skipped, not removed. Each read is a new copy, so enumerating it
            // needs no lock.
            lock (_items)
                return _items.Where(x => x.Value > DateTime.Now).Select(x => x.Key).ToList();
        }

        public IEnumerator<T> GetEnumerator() => GetValues().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
