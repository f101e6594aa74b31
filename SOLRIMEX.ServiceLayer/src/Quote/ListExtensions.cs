/*
 * Copies a list of row arrays into a rectangular two-dimensional array with one row per list
 * entry, and throws ArgumentException for a null list or any null row.
 */
namespace SOLRIMEX.ServiceLayer.Quote
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ListExtensions
    {
        public static object[,] To2DArray(this List<object[]> lst)
        {
            if (lst == null || lst.Any(objectArray => objectArray == null))
            {
                throw new ArgumentException("Input list is not properly formatted with valid data");
            }

            int index = 0;

            // The width comes from the first row, and index counts rows as Aggregate walks the
            // list. A row shorter than the first leaves its trailing cells null.
            return lst.Aggregate(new object[lst.Count(), lst.First().Length], (array, objectArray) =>
            {
                for (var j = 0; j < objectArray.Length; j++)
                {
                    array[index, j] = objectArray[j];
                }

                index++;
                return array;
            });
        }
    }
}
