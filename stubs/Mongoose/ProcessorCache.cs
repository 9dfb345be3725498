// Stand-in for the host's message cache: items kept per tenant in the order they were added, each
// dropped once its expiry has passed. It is shared by all processors of the process.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Mongoose.Process
{
    public class ProcessorCache
    {
        private static readonly Dictionary<string, OrderedDictionary> Tenants = new Dictionary<string, OrderedDictionary>();

        public void AddOrUpdateItem(object item, string key, string tenant, int expiryMinutes)
        {
            lock (Tenants)
            {
                Tenant(tenant)[key] = Tuple.Create(item, DateTime.UtcNow.AddMinutes(expiryMinutes));
            }
        }

        public IEnumerable<string> Keys(string tenant)
        {
            lock (Tenants)
            {
                var items = Tenant(tenant);
                foreach (var key in items.Keys.Cast<string>().ToList())
                {
                    if (((Tuple<object, DateTime>)items[key]).Item2 <= DateTime.UtcNow) items.Remove(key);
                }
                return items.Keys.Cast<string>().ToList();
            }
        }

        public object RetrieveItem(string key, string tenant)
        {
            lock (Tenants)
            {
                var entry = (Tuple<object, DateTime>)Tenant(tenant)[key];
                return entry != null && entry.Item2 > DateTime.UtcNow ? entry.Item1 : null;
            }
        }

        public void DeleteItem(string key, string tenant)
        {
            lock (Tenants)
            {
                Tenant(tenant).Remove(key);
            }
        }

        private static OrderedDictionary Tenant(string tenant)
        {
            OrderedDictionary items;
            if (!Tenants.TryGetValue(tenant, out items)) Tenants[tenant] = items = new OrderedDictionary();
            return items;
        }
    }
}
