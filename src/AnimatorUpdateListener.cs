/*
 * Drives a view's height from a running animator so a dismissed row can shrink frame by frame.
 */
using System;
using Android.Animation;
using Android.Views;
using Java.Interop;

namespace SymeVio
{
	internal class AnimatorUpdateListener : Java.Lang.Object, ValueAnimator.IAnimatorUpdateListener
	{
		private View dismissView;
		private ViewGroup.LayoutParams lp;

		public AnimatorUpdateListener(View dismissView, ViewGroup.LayoutParams lp)
		{
			this.dismissView = dismissView;
			this.lp = lp;
		}
		
		public void OnAnimationUpdate(ValueAnimator valueAnimator)
		{
			// The animator must yield ints for this cast, and reassigning LayoutParameters applies
			// the new height.
			lp.Height = (int)valueAnimator.AnimatedValue;
			dismissView.LayoutParameters = lp;
		}
	}
}
