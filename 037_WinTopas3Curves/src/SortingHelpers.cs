/*
 * An in-place quicksort over IComparable arrays, using a middle pivot and two scanning indexes. It
 * orders points by Output and solver entries by device index.
 */
using System;

namespace WinTopas3Curves
{
	public class SortingHelpers
	{
		#region QuickSort

		public static void QuickSort(IComparable[] elements)
		{
			if (elements.Length <= 1)
				return;

			QuickSort(elements, 0, elements.Length - 1);
		}

		private static void QuickSort(IComparable[] elements, int left, int right)
		{
			int i = left;
			int j = right;

			// The middle element is the pivot. The sort is not stable, so elements that compare
			// equal may swap places.
			IComparable pivot = elements[(left + right) / 2];

			do
			{
				while (elements[i].CompareTo(pivot) < 0) i++;

				while (elements[j].CompareTo(pivot) > 0) j--;

				if (i <= j)
				{
					IComparable tmp = elements[i];
					elements[i] = elements[j];
					elements[j] = tmp;

					i++; j--;
				}
			}
			while (i <= j);

			if (left < j) QuickSort(elements, left, j);
			if (i < right) QuickSort(elements, i, right);
		}

		#endregion
	}
}
