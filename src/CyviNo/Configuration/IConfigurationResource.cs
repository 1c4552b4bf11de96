namespace CyviNo.Configuration
{
    /// <summary>
    /// Marks a set of settings items that a collection holds.
    /// </summary>
    public interface IConfigurationResource
    {
    }
}
