/*
 * Pairs a row view with its list position; sorting orders the pairs by descending position, so 7
 * comes before 3.
 */
using System;
using Android.Views;

namespace SymeVio
{
	internal class PendingDismissData : IComparable<PendingDismissData>
	{
		public int position;
		public View view;

		public PendingDismissData(int position, View view)
		{
			this.position = position;
			this.view = view;
		}

		public int CompareTo(PendingDismissData other)
		{
			return other.position - position;
		}
	}
}
