// Stand-in for the script runtime that loads the FFI class (namespace Framework): its table type and
// its callable function, with only the members that BinaryDataFFI calls.
using System.Collections;
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// A script table: values stored by key.
    /// </summary>
    public class LuaTable
    {
        private readonly Dictionary<object, object> hash = new Dictionary<object, object>();

        public void setTable(object key, object value)
        {
            hash[key] = value;
        }

        public IDictionaryEnumerator getHashEnumerator()
        {
            return ((IDictionary)hash).GetEnumerator();
        }
    }

    /// <summary>
    /// A script function that the plug-in calls back with its arguments.
    /// </summary>
    public interface IJSFunction
    {
        void doExecuteClosure(object[] args);
    }
}
