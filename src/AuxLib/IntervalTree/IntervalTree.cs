using System;
using System.Collections.Generic;

namespace TORVINIA.MailCarrier.AuxLib.IntervalTree
{
    /// <summary>
    /// Closed intervals [from, to], each with a value. The intervals are kept sorted by start and
    /// each one also holds the largest end among itself and those before it, so a query walks back
    /// from the last interval starting at or before the point only while an interval can still
    /// reach it.
    /// </summary>
    public class IntervalTree<TKey, TValue> where TKey : IComparable<TKey>
    {
        private class Node
        {
            public TKey From, To, MaxTo;
            public TValue Value;
        }

        private readonly List<Node> _nodes = new List<Node>();

        public void Add(TKey from, TKey to, TValue value)
        {
            int i = StartingAtOrBefore(from);
            _nodes.Insert(i, new Node { From = from, To = to, Value = value });
            for (; i < _nodes.Count; i++)
            {
                TKey before = i > 0 ? _nodes[i - 1].MaxTo : _nodes[i].To;
                _nodes[i].MaxTo = before.CompareTo(_nodes[i].To) > 0 ? before : _nodes[i].To;
            }
        }

        /// <summary>The values of all intervals that contain point.</summary>
        public IEnumerable<TValue> Query(TKey point)
        {
            List<TValue> found = new List<TValue>();
            for (int i = StartingAtOrBefore(point) - 1; i >= 0 && _nodes[i].MaxTo.CompareTo(point) >= 0; i--)
            {
                if (_nodes[i].To.CompareTo(point) >= 0)
                    found.Add(_nodes[i].Value);
            }
            return found;
        }

        // The number of intervals that start at or before key.
        private int StartingAtOrBefore(TKey key)
        {
            int lo = 0, hi = _nodes.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_nodes[mid].From.CompareTo(key) <= 0)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            return lo;
        }
    }
}
