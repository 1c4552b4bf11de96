namespace CyviNo.Cryptography
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Holds no state. Encoding and decoding agree only through NybbleLocation and the index-mod-5
    /// shift, so any change to either must be made on both sides at once.
    /// </summary>
    public static class StringObfuscator
    {
        /// <summary>
        /// Returns the nibble slot, numbered 0 to 7 from the least significant end of a uint, for
        /// nibble posNToSet (0 low, 1 middle, 2 high) of the character at stringCharacterPosition.
        /// The three slots in each row differ, so the nibbles never overlap. The table repeats
        /// every 7 characters; for example, index 8 uses row 1, slots 7, 5 and 3.
        /// </summary>
        private static int NybbleLocation(int stringCharacterPosition, int posNToSet)
        {
            int[] npos = new int[3];
            // A negative index gives a negative remainder and falls to default, which leaves all
            // three slots at 0.
            switch (stringCharacterPosition % 7) {
                case 0:
                    npos[0] = 6;
                    npos[1] = 2;
                    npos[2] = 1;
                    break;
                case 1:
                    npos[0] = 7;
                    npos[1] = 5;
                    npos[2] = 3;
                    break;
                case 2:
                    npos[0] = 0;
                    npos[1] = 4;
                    npos[2] = 6;
                    break;
                case 3:
                    npos[0] = 1;
                    npos[1] = 7;
                    npos[2] = 2;
                    break;
                case 4:
                    npos[0] = 4;
                    npos[1] = 3;
                    npos[2] = 5;
                    break;
                case 5:
                    npos[0] = 3;
                    npos[1] = 6;
                    npos[2] = 0;
                    break;
                case 6:
                    npos[0] = 2;
                    npos[1] = 1;
                    npos[2] = 7;
                    break;
                default:
                    break;
            }

            // A posNToSet outside 0 to 2 throws IndexOutOfRangeException.
            return npos[posNToSet];
        }

        public static uint[] ObfuscateString(string strToObfuscate)
        {
            if (strToObfuscate == null || strToObfuscate.Length < 1) {
                return null;
            }

            char[] strChar = strToObfuscate.ToCharArray();

            uint[] obfuscateObjs = new uint[strToObfuscate.Length];

            uint currNybble = 0;

            int posN1;
            int posN2;
            int posN3;

            uint workingObj;

            int[] npos = new int[3];

            byte[] randBytes = new byte[4];

            RNGCryptoServiceProvider rng32 = new RNGCryptoServiceProvider();

            for (int cp = 0; cp < strToObfuscate.Length; cp++) {
                currNybble = strChar[cp];
                currNybble = 255 - currNybble;
                // Subtracting from 255 and then shifting by index mod 5 keeps every code from 0 to
                // 255 within 12 bits; the largest case, 255 shifted by 4, is 0xFF0. Worked case
                // for 'A' (65) at index 1: 255 - 65 = 190 (0xBE), and shifted by 1 that is 0x17C,
                // giving nibbles C, 7 and 1 for slots 7, 5 and 3.
                currNybble <<= cp % 5;

                posN3 = (int)((currNybble & 0x0F00) >> 8);
                posN2 = (int)((currNybble & 0x00F0) >> 4);
                posN1 = (int)(currNybble & 0x000F);

                npos[0] = NybbleLocation(cp, 0);
                npos[1] = NybbleLocation(cp, 1);
                npos[2] = NybbleLocation(cp, 2);

                // The random word supplies the five slots the character does not use; decoding
                // never reads them.
                rng32.GetBytes(randBytes);

                obfuscateObjs[cp] = BitConverter.ToUInt32(randBytes, 0);

                // The three target slots are cleared before the ORs below; otherwise leftover
                // random bits would merge with the nibbles and decode to a different character.
                if (npos[0] == 0 || npos[1] == 0 || npos[2] == 0) {
                    obfuscateObjs[cp] &= 0xFFFFFFF0;
                }

                if (npos[0] == 1 || npos[1] == 1 || npos[2] == 1) {
                    obfuscateObjs[cp] &= 0xFFFFFF0F;
                }

                if (npos[0] == 2 || npos[1] == 2 || npos[2] == 2) {
                    obfuscateObjs[cp] &= 0xFFFFF0FF;
                }

                if (npos[0] == 3 || npos[1] == 3 || npos[2] == 3) {
                    obfuscateObjs[cp] &= 0xFFFF0FFF;
                }

                if (npos[0] == 4 || npos[1] == 4 || npos[2] == 4) {
                    obfuscateObjs[cp] &= 0xFFF0FFFF;
                }

                if (npos[0] == 5 || npos[1] == 5 || npos[2] == 5) {
                    obfuscateObjs[cp] &= 0xFF0FFFFF;
                }

                if (npos[0] == 6 || npos[1] == 6 || npos[2] == 6) {
                    obfuscateObjs[cp] &= 0xF0FFFFFF;
                }

                if (npos[0] == 7 || npos[1] == 7 || npos[2] == 7) {
                    obfuscateObjs[cp] &= 0x0FFFFFFF;
                }

                // Each nibble is shifted to its slot times four bits; slot 7 means a shift of 28,
                // which puts the nibble in the top four bits.
                workingObj = (uint)posN1 << (npos[0] * 4);
                obfuscateObjs[cp] = obfuscateObjs[cp] | workingObj;

                workingObj = (uint)posN2 << (npos[1] * 4);
                obfuscateObjs[cp] = obfuscateObjs[cp] | workingObj;

                workingObj = (uint)posN3 << (npos[2] * 4);
                obfuscateObjs[cp] = obfuscateObjs[cp] | workingObj;
            }

            return obfuscateObjs;
        }

        /// <summary>
        /// Passing true as the second argument makes any call site fail to compile; the body only
        /// forwards.
        /// </summary>
        [Obsolete("Use UnobfuscateIntArray() instead", true)]

        public static string UnobfuscateHexArray(uint[] hexArrayToUnobj)
        {
            return UnobfuscateIntArray(hexArrayToUnobj);
        }

        public static string UnobfuscateIntArray(uint[] intArrayToUnobf)
        {
            if (intArrayToUnobf == null || intArrayToUnobf.Length < 1) {
                return null;
            }

            int[] npos = new int[3];

            StringBuilder strUnobj = new StringBuilder(512);

            uint nyb1;
            uint nyb2;
            uint nyb3;
            uint activeNyb = 0;

            // The index cp must match the position used when encoding, because it picks both the
            // slots and the shift; reordering or slicing the array changes the decoded text.
            for (int cp = 0; cp < intArrayToUnobf.Length; cp++) {
                npos[0] = NybbleLocation(cp, 0);
                npos[1] = NybbleLocation(cp, 1);
                npos[2] = NybbleLocation(cp, 2);

                const uint targetHexBase = 0xF;

                nyb1 = intArrayToUnobf[cp] & (targetHexBase << npos[0] * 4);
                nyb2 = intArrayToUnobf[cp] & (targetHexBase << npos[1] * 4);
                nyb3 = intArrayToUnobf[cp] & (targetHexBase << npos[2] * 4);

                nyb1 >>= npos[0] * 4;
                nyb2 >>= npos[1] * 4;
                nyb3 >>= npos[2] * 4;

                activeNyb = 0;
                activeNyb |= nyb1;
                activeNyb |= nyb2 << 4;
                activeNyb |= nyb3 << 8;
                // The bits shifted in during encoding were zeros, so shifting right by the same
                // index mod 5 restores the value exactly. In the example above, 0x17C becomes
                // 0xBE, and 255 - 0xBE gives back 65.
                activeNyb >>= cp % 5;

                var strChar = (char)(255 - activeNyb);
                strUnobj.Append(strChar);
            }

            return strUnobj.ToString();
        }
    }
}
