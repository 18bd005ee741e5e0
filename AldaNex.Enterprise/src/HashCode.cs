/*
 * Combines the hash codes of several values into one int by repeated multiply-by-31-and-add, in
 * unchecked arithmetic so overflow wraps instead of throwing. The fixed-arity and sequence
 * overloads give the same result as folding with CombineHashCode.
 * GetHashCodeForOrderNoMatterCollection sums the element hashes instead, so element order does not
 * change the result.
 */
using System;
using System.Collections.Generic;

namespace AldaNex.Enterprise
{
    public static class HashCode
    {
        public static int GetHashCode<T1, T2>(T1 arg1, T2 arg2) 
        {
            unchecked
            {
                return 31 * arg1.GetHashCode() + arg2.GetHashCode();
            }
        }

        public static int GetHashCode<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3)
        {
            unchecked
            {
                // For hashes 1, 2, 3 this gives 961 + 62 + 3 = 1026, the same as
                // 1.CombineHashCode(2).CombineHashCode(3).
                return 31 * 31 * arg1.GetHashCode() + 31 * arg2.GetHashCode() + arg3.GetHashCode();
            }
        }

        public static int GetHashCode<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            unchecked
            {
                return 31 * 31 * 31 * arg1.GetHashCode() + 31 * 31 * arg2.GetHashCode() + 31 * arg3.GetHashCode() + arg4.GetHashCode();
            }
        }

        public static int GetHashCode<T>(T[] list)
        {
            unchecked
            {
                int hash = 0;
                // The fold starts at 0, so an empty sequence yields 0, and element hashes 1, 2
                // yield 31*1 + 2 = 33; a null element throws on GetHashCode.
                foreach (var item in list)
                    hash = 31 * hash + item.GetHashCode();
                return hash;
            }
        }

        public static int GetHashCode<T>(IEnumerable<T> list)
        {
            unchecked
            {
                int hash = 0;
                foreach (var item in list)
                    hash = 31 * hash + item.GetHashCode();
                return hash;
            }
        }

        public static int GetHashCodeForOrderNoMatterCollection<T>(IEnumerable<T> list)
        {
            unchecked
            {
                int hash = 0;
                int count = 0;
                foreach (var item in list)
                {
                    hash += item.GetHashCode();
                    count++;
                }
                // Element hashes 1 and 2 in either order sum to 3, giving 31*3 + 2 = 95.
                return 31 * hash + count.GetHashCode();
            }
        }

        public static int CombineHashCode<T>(this int hashCode, T arg)
        {
            unchecked
            {
                return 31 * hashCode + arg.GetHashCode();
            }
        }
    }

}
