using System.Collections.Generic;
using System.Linq;

namespace ModbusApp2
{
    public static class Permutations
    {

        /// <summary>
        /// Rearranges the array in place into the next lexicographic order and returns false once
        /// it is already the last one, e.g. 3,2,1.
        /// </summary>
        private static bool NextPermutation(int[] numList)
        {
            /*
    Knuths
    1. Find the largest index j such that a[j] < a[j + 1]. If no such index exists, the permutation is the last permutation.
    2. Find the largest index l such that a[j] < a[l]. Since j + 1 is such an index, l is well defined and satisfies j < l.
    3. Swap a[j] with a[l].
    4. Reverse the sequence from a[j + 1] up to and including the final element a[n].
             */
            var largestIndex = -1;
            for (var i = numList.Length - 2; i >= 0; i--)
            {
                if (numList[i] < numList[i + 1])
                {
                    largestIndex = i;
                    break;
                }
            }

            // No ascending pair means the array is in descending order, so no later permutation
            // exists.
            if (largestIndex < 0) return false;

            var largestIndex2 = -1;
            // Always finds an index because largestIndex+1 holds a larger value.
            for (var i = numList.Length - 1; i >= 0; i--)
            {
                if (numList[largestIndex] < numList[i])
                {
                    largestIndex2 = i;
                    break;
                }
            }

            var tmp = numList[largestIndex];
            numList[largestIndex] = numList[largestIndex2];
            numList[largestIndex2] = tmp;

            // The tail after the pivot is descending; reversing makes it ascending, the smallest
            // suffix.
            for (int i = largestIndex + 1, j = numList.Length - 1; i < j; i++, j--)
            {
                tmp = numList[i];
                numList[i] = numList[j];
                numList[j] = tmp;
            }

            return true;
        }

        public static IEnumerable<IEnumerable<int>> GeneratePermutations(IEnumerable<int> elements)
        {
            var result = new List<IEnumerable<int>>();
            // Sorting first makes the first permutation the smallest, so the loop reaches every
            // ordering; equal values give no repeated orderings.
            var sorted = elements.OrderBy(x => x).ToArray();
            
            do
            {
                // A copy is stored because NextPermutation keeps mutating the same array.
                result.Add(sorted.Clone() as int[]);
            } while (NextPermutation(sorted));

            return result;
        }

        public static IEnumerable<IEnumerable<int>> Permutate(this IEnumerable<int> elements)
        {
           return GeneratePermutations(elements);
        }
    }
    
}
