/*
 * Keeps one static table from collection types to provider types and creates a new provider
 * instance on every lookup. A provider type must be registered for a collection's exact runtime
 * type before GetProvider is called, and it must have a public parameterless constructor.
 */
using System;
using System.Collections;

namespace CyviNo.Configuration
{
    public class SettingsProviderFactory
    {
        private SettingsProviderFactory() { }

        public static void RegisterSettingsProvider(System.Type collectionType, System.Type providerType)
        {
            // Registering the same collection type again replaces its earlier provider.
            registeredProviders[collectionType] = providerType;
        }

        public static ISettingsProvider GetProvider(SettingsCollectionBase collection)
        {
            // The lookup uses the exact runtime type, so a subclass of a registered collection
            // needs its own entry. A Hashtable returns null for a missing key.
            System.Type type = (System.Type)registeredProviders[collection.GetType()];
            if (type == null)
            {
                throw new NullReferenceException("A setting must be registered for each collection type.");
            }
            return CreateFromType(type);
        }

        private static ISettingsProvider CreateFromType(System.Type type)
        {
            return (ISettingsProvider)System.Activator.CreateInstance(type);
        }

        private static Hashtable registeredProviders = new Hashtable();
    }
}
