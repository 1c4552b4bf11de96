namespace CyviNo.Configuration
{
    /// <summary>
    /// Reads a collection's saved values from a store, and writes them back.
    /// </summary>
    public interface ISettingsProvider
    {
        void Load(SettingsCollectionBase collection);
        void Save(SettingsCollectionBase collection);
    }
}
