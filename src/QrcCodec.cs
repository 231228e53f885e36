namespace ClearDesk
{
    /// <summary>
    /// Block cipher of the QQ Music QRC lyric cache format.
    /// </summary>
    internal static class QrcCodec
    {
        /// <summary>
        /// DES (FIPS 46-3 tables) in the triple-DES EDE arrangement, on 8-byte blocks without
        /// chaining. A schedule is byte[3][16][6]: three DES key schedules of sixteen 48-bit round
        /// keys, most significant bit first. TripleDESKeySetup takes a 24-byte key K1|K2|K3; in
        /// DECRYPT mode it lays the schedules out as D(K3), E(K2), D(K1), any other mode gives
        /// E(K1), D(K2), E(K3). TripleDESCrypt then runs the three stages in order.
        /// </summary>
        internal static class DESHelper
        {
            internal const int DECRYPT = 0;

            static readonly byte[] IP = {
                58, 50, 42, 34, 26, 18, 10, 2, 60, 52, 44, 36, 28, 20, 12, 4,
                62, 54, 46, 38, 30, 22, 14, 6, 64, 56, 48, 40, 32, 24, 16, 8,
                57, 49, 41, 33, 25, 17, 9, 1, 59, 51, 43, 35, 27, 19, 11, 3,
                61, 53, 45, 37, 29, 21, 13, 5, 63, 55, 47, 39, 31, 23, 15, 7 };
            static readonly byte[] FP = {
                40, 8, 48, 16, 56, 24, 64, 32, 39, 7, 47, 15, 55, 23, 63, 31,
                38, 6, 46, 14, 54, 22, 62, 30, 37, 5, 45, 13, 53, 21, 61, 29,
                36, 4, 44, 12, 52, 20, 60, 28, 35, 3, 43, 11, 51, 19, 59, 27,
                34, 2, 42, 10, 50, 18, 58, 26, 33, 1, 41, 9, 49, 17, 57, 25 };
            static readonly byte[] E = {
                32, 1, 2, 3, 4, 5, 4, 5, 6, 7, 8, 9, 8, 9, 10, 11, 12, 13, 12, 13, 14, 15, 16, 17,
                16, 17, 18, 19, 20, 21, 20, 21, 22, 23, 24, 25, 24, 25, 26, 27, 28, 29, 28, 29, 30, 31, 32, 1 };
            static readonly byte[] P = {
                16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10,
                2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25 };
            static readonly byte[] PC1 = {
                57, 49, 41, 33, 25, 17, 9, 1, 58, 50, 42, 34, 26, 18,
                10, 2, 59, 51, 43, 35, 27, 19, 11, 3, 60, 52, 44, 36,
                63, 55, 47, 39, 31, 23, 15, 7, 62, 54, 46, 38, 30, 22,
                14, 6, 61, 53, 45, 37, 29, 21, 13, 5, 28, 20, 12, 4 };
            static readonly byte[] PC2 = {
                14, 17, 11, 24, 1, 5, 3, 28, 15, 6, 21, 10, 23, 19, 12, 4, 26, 8, 16, 7, 27, 20, 13, 2,
                41, 52, 31, 37, 47, 55, 30, 40, 51, 45, 33, 48, 44, 49, 39, 56, 34, 53, 46, 42, 50, 36, 29, 32 };
            static readonly byte[] Shifts = { 1, 1, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 2, 2, 2, 1 };
            static readonly byte[,] S = {
                { 14, 4, 13, 1, 2, 15, 11, 8, 3, 10, 6, 12, 5, 9, 0, 7, 0, 15, 7, 4, 14, 2, 13, 1, 10, 6, 12, 11, 9, 5, 3, 8,
                  4, 1, 14, 8, 13, 6, 2, 11, 15, 12, 9, 7, 3, 10, 5, 0, 15, 12, 8, 2, 4, 9, 1, 7, 5, 11, 3, 14, 10, 0, 6, 13 },
                { 15, 1, 8, 14, 6, 11, 3, 4, 9, 7, 2, 13, 12, 0, 5, 10, 3, 13, 4, 7, 15, 2, 8, 14, 12, 0, 1, 10, 6, 9, 11, 5,
                  0, 14, 7, 11, 10, 4, 13, 1, 5, 8, 12, 6, 9, 3, 2, 15, 13, 8, 10, 1, 3, 15, 4, 2, 11, 6, 7, 12, 0, 5, 14, 9 },
                { 10, 0, 9, 14, 6, 3, 15, 5, 1, 13, 12, 7, 11, 4, 2, 8, 13, 7, 0, 9, 3, 4, 6, 10, 2, 8, 5, 14, 12, 11, 15, 1,
                  13, 6, 4, 9, 8, 15, 3, 0, 11, 1, 2, 12, 5, 10, 14, 7, 1, 10, 13, 0, 6, 9, 8, 7, 4, 15, 14, 3, 11, 5, 2, 12 },
                { 7, 13, 14, 3, 0, 6, 9, 10, 1, 2, 8, 5, 11, 12, 4, 15, 13, 8, 11, 5, 6, 15, 0, 3, 4, 7, 2, 12, 1, 10, 14, 9,
                  10, 6, 9, 0, 12, 11, 7, 13, 15, 1, 3, 14, 5, 2, 8, 4, 3, 15, 0, 6, 10, 1, 13, 8, 9, 4, 5, 11, 12, 7, 2, 14 },
                { 2, 12, 4, 1, 7, 10, 11, 6, 8, 5, 3, 15, 13, 0, 14, 9, 14, 11, 2, 12, 4, 7, 13, 1, 5, 0, 15, 10, 3, 9, 8, 6,
                  4, 2, 1, 11, 10, 13, 7, 8, 15, 9, 12, 5, 6, 3, 0, 14, 11, 8, 12, 7, 1, 14, 2, 13, 6, 15, 0, 9, 10, 4, 5, 3 },
                { 12, 1, 10, 15, 9, 2, 6, 8, 0, 13, 3, 4, 14, 7, 5, 11, 10, 15, 4, 2, 7, 12, 9, 5, 6, 1, 13, 14, 0, 11, 3, 8,
                  9, 14, 15, 5, 2, 8, 12, 3, 7, 0, 4, 10, 1, 13, 11, 6, 4, 3, 2, 12, 9, 5, 15, 10, 11, 14, 1, 7, 6, 0, 8, 13 },
                { 4, 11, 2, 14, 15, 0, 8, 13, 3, 12, 9, 7, 5, 10, 6, 1, 13, 0, 11, 7, 4, 9, 1, 10, 14, 3, 5, 12, 2, 15, 8, 6,
                  1, 4, 11, 13, 12, 3, 7, 14, 10, 15, 6, 8, 0, 5, 9, 2, 6, 11, 13, 8, 1, 4, 10, 7, 9, 5, 0, 15, 14, 2, 3, 12 },
                { 13, 2, 8, 4, 6, 15, 11, 1, 10, 9, 3, 14, 5, 0, 12, 7, 1, 15, 13, 8, 10, 3, 7, 4, 12, 5, 6, 11, 0, 14, 9, 2,
                  7, 11, 4, 1, 9, 12, 14, 2, 0, 6, 10, 13, 15, 3, 5, 8, 2, 1, 14, 7, 4, 10, 8, 13, 15, 12, 9, 0, 3, 5, 6, 11 } };

            /// <summary>
            /// Picks bits of an inputBits-wide value (bit 1 = most significant) in table order.
            /// </summary>
            static ulong Permute(ulong value, byte[] table, int inputBits)
            {
                ulong result = 0;
                foreach (byte position in table) result = (result << 1) | ((value >> (inputBits - position)) & 1);
                return result;
            }

            static void KeySetup(byte[] key, int offset, byte[][] schedule, bool decrypt)
            {
                ulong k = 0;
                for (int i = 0; i < 8; i++) k = (k << 8) | key[offset + i];
                ulong cd = Permute(k, PC1, 64);
                uint c = (uint)(cd >> 28) & 0x0FFFFFFF, d = (uint)cd & 0x0FFFFFFF;
                for (int round = 0; round < 16; round++)
                {
                    int shift = Shifts[round];
                    c = ((c << shift) | (c >> (28 - shift))) & 0x0FFFFFFF;
                    d = ((d << shift) | (d >> (28 - shift))) & 0x0FFFFFFF;
                    ulong sub = Permute(((ulong)c << 28) | d, PC2, 56);
                    // Decryption is encryption with the round keys in reverse order.
                    byte[] target = schedule[decrypt ? 15 - round : round];
                    for (int i = 0; i < 6; i++) target[i] = (byte)(sub >> (40 - 8 * i));
                }
            }

            static void Crypt(byte[] input, byte[] output, byte[][] schedule)
            {
                ulong block = 0;
                for (int i = 0; i < 8; i++) block = (block << 8) | input[i];
                block = Permute(block, IP, 64);
                uint left = (uint)(block >> 32), right = (uint)block;
                for (int round = 0; round < 16; round++)
                {
                    byte[] sub = schedule[round];
                    ulong k = 0;
                    for (int i = 0; i < 6; i++) k = (k << 8) | sub[i];
                    ulong x = Permute(right, E, 32) ^ k;
                    uint f = 0;
                    for (int box = 0; box < 8; box++)
                    {
                        int six = (int)(x >> (42 - 6 * box)) & 0x3F;
                        // Outer bits choose the row, the middle four the column.
                        int row = ((six >> 4) & 2) | (six & 1), column = (six >> 1) & 0x0F;
                        f = (f << 4) | S[box, row * 16 + column];
                    }
                    uint next = left ^ (uint)Permute(f, P, 32);
                    left = right;
                    right = next;
                }
                // The halves are swapped once more before the final permutation.
                block = Permute(((ulong)right << 32) | left, FP, 64);
                for (int i = 0; i < 8; i++) output[i] = (byte)(block >> (56 - 8 * i));
            }

            internal static void TripleDESKeySetup(byte[] key, byte[][][] schedule, int mode)
            {
                bool decrypt = mode == DECRYPT;
                KeySetup(key, decrypt ? 16 : 0, schedule[0], decrypt);
                KeySetup(key, 8, schedule[1], !decrypt);
                KeySetup(key, decrypt ? 0 : 16, schedule[2], decrypt);
            }

            internal static void TripleDESCrypt(byte[] input, byte[] output, byte[][][] schedule)
            {
                Crypt(input, output, schedule[0]);
                Crypt(output, output, schedule[1]);
                Crypt(output, output, schedule[2]);
            }
        }
    }
}
