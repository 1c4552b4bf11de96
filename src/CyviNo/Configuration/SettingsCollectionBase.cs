using System.Collections.Generic;

namespace CyviNo.Configuration
{
    /// <summary>
    /// A set of settings that the provider registered for its type loads and saves.
    /// </summary>
    public abstract class SettingsCollectionBase
    {
        #region Public Members

        public abstract IEnumerable<SettingsItemBase> Items { get; }

        #endregion

        #region Public

        public void Load()
        {
            SettingsProviderFactory.GetProvider(this).Load(this);
        }
        public void Save()
        {
            SettingsProviderFactory.GetProvider(this).Save(this);
        }

        #endregion
    }

    /// <summary>
    /// Settings held in a resource of type TResource; the saved values are loaded on creation.
    /// </summary>
    public abstract class SettingsCollectionBase<TResource> : SettingsCollectionBase where TResource : SettingsResourceBase, new()
    {
        #region Public Members

        public TResource CollectionResource { get; private set; }
        public override IEnumerable<SettingsItemBase> Items
        {
            get
            {
                return CollectionResource.Values;
            }
        }

        #endregion

        #region Constructor

        protected SettingsCollectionBase()
        {
            CollectionResource = new TResource();
            Load();
        }

        #endregion
    }
}
