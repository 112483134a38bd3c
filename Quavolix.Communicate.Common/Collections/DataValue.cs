/*
 * Dictionary keyed by string whose indexer never throws for a missing key: reading adds and
 * returns a new TValue, and writing adds or replaces. The indexer hides the base one, so access
 * through a Dictionary-typed reference keeps the base behavior.
 */
using System.Collections.Generic;

namespace Quavolix.Communicate.Common.Collections
{
    public class DataValue<TValue> : Dictionary<string, TValue>
        where TValue : new()
    {
        public new TValue this[string key]
        {
            get
            {
                if (!ContainsKey(key))
                {
                    TValue value = new TValue();
                    Add(key, value);
                    return value;
                }
                return base[key];
            }
            set
            {
                if (!ContainsKey(key))
                {
                    Add(key, value);
                }
                else
                {
                    base[key] = value;
                }
            }
        }
    }
}
