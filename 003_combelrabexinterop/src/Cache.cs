/*
 * Holds up to capacity values by string key and evicts in order of last write. set moves a re-set
 * key to the end of keys, and a new key arriving when keys is full drops keys[0] from both keys
 * and table. get and exists read the table without changing that order.
 */
using System;


namespace com.belrabex.interop
{
    public class Cache<T>
    {
        private int capacity;
        
        private com.belrabex.std.Hash<T> table;
        
        private com.belrabex.std.Array<string> keys;
        
        public Cache(int capacity)
        {
            this.capacity = capacity;
            table = new com.belrabex.std.Hash<T>();
            keys = new com.belrabex.std.Array<string>();
        }
        
        public void set(string key, T value)
        {
            if (table.exists(key))
            {
                this.keys.remove(key);
            }
            else
            {
                if ((this.keys.Length >= this.capacity))
                {
                    string k = this.keys[0];
                    this.keys.remove(k);
                    table.remove(k);
                }
            }
            
            table.set(key, value);
            this.keys.push(key);
        }
        
        public T get(string key)
        {
            return table.get(key);
        }
        
        public bool exists(string key)
        {
            return table.exists(key);
        }
    }
}
