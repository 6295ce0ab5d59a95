/*
 * Splits text into consecutive pieces of blockSize characters, the last one shorter; for example
 * 10 characters in blocks of 4 give pieces of 4, 4 and 2.
 */
using System;

namespace QuaraNo.Cms.Signals
{
    public static class StringExtensions
    {
        public static void AsBlocks(this string text, int blockSize, Action<string> blockAction)
        {
            int total = text.Length;
            for (int idx = 0; idx < total; idx += blockSize)
            {
                blockAction(text.Substring(idx, Math.Min(total - idx, blockSize)));
            }
        }
    }
}
