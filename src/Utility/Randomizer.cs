/*
 * Shuffles an array in place: stepping down from the last index, each position i swaps with a
 * random j from 0 to i, so every permutation is equally likely.
 */
using System;

namespace Shared.Utility
{
    public static class Randomizer
    {
        // Fisher-Yates shuffle
        public static void Randomize<T>(T[] items)
        {
            var rand = new Random();

            for (var i = items.Length; i > 1;)
            {
                i--;
                var j = rand.Next(i + 1);
                var temp = items[j];
                items[j] = items[i];
                items[i] = temp;
            }
        }
    }
}
