/*
 * Keeps an IrisAPICommand's parameters in a List, in the order added, and implements the
 * DbParameterCollection members by forwarding to it. The members that take a name find their
 * parameter through IndexOf(string).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Iris.SyncProvider.IrisAPIProvider
{
    /// <summary>
    /// The parameters of an IrisAPICommand, in the order they were added.
    /// </summary>
    public class IrisAPIParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }

        /// <summary>
        /// The value is cast to DbParameter, so any other object throws InvalidCastException.
        /// Duplicate names are accepted. The result is the new item's index, so the third Add
        /// returns 2.
        /// </summary>
        public override int Add(object value)
        {
            _items.Add((DbParameter)value);
            return _items.Count - 1;
        }

        /// <summary>
        /// Each element goes through Add, so a bad element throws after the elements before it have
        /// already been added.
        /// </summary>
        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear() { _items.Clear(); }
        public override bool Contains(object value) { return _items.Contains((DbParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf((DbParameter)value); }
        /// <summary>
        /// An exact, case-sensitive name match that returns the first parameter found, or -1 when
        /// there is none.
        /// </summary>
        public override int IndexOf(string parameterName) { return _items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { _items.Insert(index, (DbParameter)value); }
        public override void Remove(object value) { _items.Remove((DbParameter)value); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        /// <summary>
        /// A name that is not present gives index -1, so RemoveAt and both name-based accessors
        /// below throw ArgumentOutOfRangeException.
        /// </summary>
        public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _items[index] = value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = value; }
    }
}
