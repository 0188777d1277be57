using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// A dictionary that equals another dictionary with the same keys and equal values, so claim
    /// values holding dictionaries can be compared for changes.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(IDictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableDictionary other &&
                   Count == other.Count &&
                   this.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
        }

        public override int GetHashCode()
        {
            // Order-independent, as dictionary equality is.
            return this.Aggregate(Count, (hash, pair) => hash ^ HashCode.Combine(pair.Key, pair.Value));
        }
    }
}
