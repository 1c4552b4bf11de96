/*
 * Target processor architectures, each with a display name in its Description attribute.
 */
using System.ComponentModel;

namespace CyviNo.Enumerations
{
    public enum Architectures
    {
        [Description("ANY CPU")] ANYCPU,
        [Description("X86")] X86,
        [Description("AMD64")] AMD64
    }
}
