/*
 * Product generations numbered from one, with zero as UNKNOWN, so an unset enum value reads as
 * unknown.
 */
namespace CyviNo.SMS
{
    public enum SCCM_Families
    {
        UNKNOWN = 0,
        v2007 = 1,
        v2012 = 2,
        v2012R2 = 3
    }
}
