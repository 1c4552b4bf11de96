/*
 * Lets callers ask whether an object is currently doing work.
 */
namespace CyviNo.Interfaces
{
    public interface IBusy
    {
        bool IsBusy { get; }
    }
}
