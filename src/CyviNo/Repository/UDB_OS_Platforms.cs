/*
 * Windows 7 and 8.1 platform variants, each pinned to an explicit, non-contiguous numeric value.
 */
namespace CyviNo.Repository
{
    public enum UDB_OS_Platforms
    {
        WIN7_X86 = 58,
        WIN7_AMD64 = 59,
        WIN7_SP1_X86 = 60,
        WIN7_SP1_AMD64 = 61,
        WIN81_X86 = 64,
        WIN81_AMD64 = 65
    }
    
}
