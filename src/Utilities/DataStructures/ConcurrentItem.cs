using System;

namespace Utilities.DataStructures
{
    /// <summary>
    /// A value made on first use and cached; a null result is not cached.
    /// </summary>
    public class ConcurrentItem<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly object _lock = new object();
        private T _value;

        public ConcurrentItem(Func<T> factory)
        {
            _factory = factory;
        }

        public T Get()
        {
            lock (_lock)
                return _value ?? (_value = _factory());
        }

        /// <summary>
        /// Makes a new value only while the cached one is still the one given.
        /// </summary>
        public void RefreshThisValue(T value)
        {
            lock (_lock)
            {
                if (ReferenceEquals(_value, value))
                    _value = _factory();
            }
        }
    }
}
