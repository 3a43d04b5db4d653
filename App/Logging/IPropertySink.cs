/*
 * A contract for adding properties to an entry's map before the entry is handled.
 */
#pragma warning disable
using System.Collections.Generic;

namespace App.Logging
{
    public interface IPropertySink
    {
        void Track(IDictionary<string, object> properties);
    }
}
