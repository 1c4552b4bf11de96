/*
 * Fixed groups, each holding the UDB operating system values that one supported platform stands
 * for. A caller can then test a single group instead of listing several enum values. For example,
 * both the plain and SP1 Windows 7 entries of an architecture count as that group.
 */
using System.Collections.Generic;
using CyviNo.Repository;

namespace CyviNo.Dat
{
    /// <summary>
    /// The UDB operating systems that one supported platform stands for.
    /// </summary>
    public class OperatingSystemGroup
    {
        #region Groups

        public static readonly OperatingSystemGroup WIN810_AMD64 = new OperatingSystemGroup(UDB_OS_Platforms.WIN81_AMD64);
        public static readonly OperatingSystemGroup WIN810_X86 = new OperatingSystemGroup(UDB_OS_Platforms.WIN81_X86);
        /// <summary>
        /// Holds two values, so a match on either the base or the SP1 entry of this architecture
        /// selects this group.
        /// </summary>
        public static readonly OperatingSystemGroup WIN7_AMD64 = new OperatingSystemGroup(UDB_OS_Platforms.WIN7_AMD64, UDB_OS_Platforms.WIN7_SP1_AMD64);
        public static readonly OperatingSystemGroup WIN7_X86 = new OperatingSystemGroup(UDB_OS_Platforms.WIN7_X86, UDB_OS_Platforms.WIN7_SP1_X86);

        #endregion

        #region Public Members

        /// <summary>
        /// Holds the params array itself, so the list has a fixed size: Add or Remove throw
        /// NotSupportedException, while replacing an element works.
        /// </summary>
        public IList<UDB_OS_Platforms> Platforms { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// With no arguments this gives an empty list; passing null explicitly leaves Platforms
        /// null.
        /// </summary>
        public OperatingSystemGroup(params UDB_OS_Platforms[] platforms)
        {
            Platforms = platforms;
        }

        #endregion
    }
}
