using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Facet.Combinatorics
{
    /// <summary>
    /// Every ordering of the given items, each exactly once, the given order first. Items are told
    /// apart by position, so equal items still give n! orderings.
    /// </summary>
    public class Permutations<T> : IMetaCollection<T>
    {
        private List<T> mItems;

        public Permutations(IList<T> items)
        {
            mItems = new List<T>(items);
        }

        public long Count
        {
            get
            {
                long count = 1;
                for (int i = 2; i <= mItems.Count; i++)
                    count *= i;
                return count;
            }
        }

        public GenerateOption Type { get { return GenerateOption.WithoutRepetition; } }
        public int UpperIndex { get { return mItems.Count; } }
        public int LowerIndex { get { return mItems.Count; } }

        public IEnumerator<IList<T>> GetEnumerator()
        {
            int[] order = Enumerable.Range(0, mItems.Count).ToArray();
            do
            {
                yield return order.Select(index => mItems[index]).ToList();
            }
            while (NextOrder(order));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Moves the positions to the next ordering in lexicographic order; false after the last.
        /// </summary>
        private static bool NextOrder(int[] order)
        {
            int i = order.Length - 2;
            while (i >= 0 && order[i] >= order[i + 1])
                i--;
            if (i < 0)
                return false;
            int j = order.Length - 1;
            while (order[j] <= order[i])
                j--;
            (order[i], order[j]) = (order[j], order[i]);
            Array.Reverse(order, i + 1, order.Length - i - 1);
            return true;
        }
    }
}
