/*
 * Contract for an enumerable of generated lists that exposes its count, repetition option and
 * index bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Facet.Combinatorics
{
    internal interface IMetaCollection<T> : IEnumerable<IList<T>>
    {
        long Count { get; }
        GenerateOption Type { get; }
        int UpperIndex { get; }
        int LowerIndex { get; }
    }
}
