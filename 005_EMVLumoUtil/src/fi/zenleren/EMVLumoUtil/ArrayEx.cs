/*
 * Resizes an array through a ref parameter by building a new array and copying over as many of the
 * leading elements as fit.
 */
using System;
namespace fi.zenleren.EMVLumoUtil
{
	public static class ArrayEx
	{
		public static void Resize<T>(ref T[] array, int newSize)
		{
			if (newSize < 0)
				throw new ArgumentOutOfRangeException("newSize");
			T[] localArray = array;
			// A null array is replaced with a new one of newSize default elements.
			if (localArray == null)
			{
				array = new T[newSize];
				return ;
			}
			// An equal length keeps the same reference; for example, 5 to 3 copies the first 3,
			// and 3 to 5 copies 3 and leaves 2 defaults.
			if (localArray.Length != newSize)
			{
				T[] destinationArray = new T[newSize];
				Array.Copy(localArray, 0, destinationArray, 0, (localArray.Length > newSize) ? newSize : localArray.Length);
				array = destinationArray;
			}
		}		
	}
}
