/*
 * Lazily created singleton that gives synchronous access to a dictionary loaded by
 * PropertiesDeserializer. The first read of Properties starts the load and waits for it; later
 * reads reuse the same task, so deserialization runs once per instance. A null result becomes an
 * empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalriVel.MigrationHelpers;

public class LegacyApplication
{
    readonly PropertiesDeserializer deserializer;
    Task<IDictionary<string, object>> propertiesTask;

    public LegacyApplication()
    {
        deserializer = new PropertiesDeserializer();
    }

    static LegacyApplication current;
    public static LegacyApplication Current
    {
        get
        {
            if (current == null)
            {
                current = (LegacyApplication)Activator.CreateInstance(typeof(LegacyApplication));
            }
            return current;
        }
    }

    public IDictionary<string, object> Properties
    {
        get
        {
            if (propertiesTask == null)
            {
                propertiesTask = GetPropertiesAsync();
            }
            // Result blocks until loading finishes and wraps any failure in an AggregateException.
            // ConfigureAwait(false) in GetPropertiesAsync keeps the continuation off the captured
            // context, so blocking here on the UI thread does not deadlock.
            return propertiesTask.Result;
        }
    }

    async Task<IDictionary<string, object>> GetPropertiesAsync()
    {
        var properties = await deserializer.DeserializePropertiesAsync().ConfigureAwait(false);

        if (properties == null)
        {
            // Callers get an empty, writable dictionary instead of null.
            properties = new Dictionary<string, object>(4);
        }

        return properties;
    }
}
