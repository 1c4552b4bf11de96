/*
 * Callback that receives the input and output sizes while coding proceeds.
 */
namespace SevenZip
{
    public interface ICodeProgress
    {
        void SetProgress(long inSize, long outSize);
    }
}
