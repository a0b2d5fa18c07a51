// Stand-in for Wintellect's PowerCollections Set<T>, which no registry here serves: only the
// members the agent calls (AddMany, Clear, Contains, a readable ToString), over a HashSet.
using System.Collections.Generic;

namespace Wintellect.PowerCollections
{
    public class Set<T>
    {
        private readonly HashSet<T> items = new HashSet<T>();

        public void AddMany(IEnumerable<T> collection)
        {
            items.UnionWith(collection);
        }

        public void Clear()
        {
            items.Clear();
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        public override string ToString()
        {
            return "{" + string.Join(",", items) + "}";
        }
    }
}
