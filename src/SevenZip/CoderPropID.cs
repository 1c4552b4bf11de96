/*
 * Property keys that are paired by position with values in ISetCoderProperties to configure a
 * coder.
 */
namespace SevenZip
{
    public enum CoderPropID
    {
        DefaultProp,
        DictionarySize,
        UsedMemorySize,
        Order,
        BlockSize,
        PosStateBits,
        LitContextBits,
        LitPosBits,
        NumFastBytes,
        MatchFinder,
        MatchFinderCycles,
        NumPasses,
        Algorithm,
        NumThreads,
        EndMarker
    }
}
