/*
 * When an animation ends, this reports the row height recorded before the animation back to the
 * owning touch listener through DismissAnimationEnded.
 */
using Android.Animation;

namespace SymeVio
{
	internal class DismissAnimatorListenerAdapter : AnimatorListenerAdapter
	{
		private SwipeDismissListViewTouchListener _parent;
		private int _originalHeight;

		public DismissAnimatorListenerAdapter(SwipeDismissListViewTouchListener parent, int originalHeight)
		{
			_parent = parent;
			_originalHeight = originalHeight;
		}

		public override void OnAnimationEnd(Animator animation)
		{
			base.OnAnimationEnd(animation);
			_parent.DismissAnimationEnded(_originalHeight);
		}
	}
}
