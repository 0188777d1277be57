using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Base.Types
{
    /// <summary>
    /// A list that equals another list with equal elements in the same order, so claim values
    /// holding lists can be compared for changes.
    /// </summary>
    public class ComparableList : List<object>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<object> items) : base(items)
        {
        }

        public override bool Equals(object obj)
        {
            return obj is ComparableList other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var item in this)
            {
                hash.Add(item);
            }

            return hash.ToHashCode();
        }
    }
}
