/*
 * Configures a coder from parallel arrays of property IDs and values.
 */
namespace SevenZip
{
    public interface ISetCoderProperties
    {
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    }
}
