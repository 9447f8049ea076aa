/*
 * When the animation ends, this passes the view and list position captured at construction back to
 * the owning touch listener's PerformDismiss.
 */
using Android.Animation;
using Android.Views;

namespace SymeVio
{
	internal class DownAnimatorListenerAdapter : AnimatorListenerAdapter
	{
		private View _downView;
		private int _downPosition;
		private SwipeDismissListViewTouchListener _parent;

		public DownAnimatorListenerAdapter(SwipeDismissListViewTouchListener parent, View downView, int downPosition)
		{
			_downView = downView;
			_parent = parent;
			_downPosition = downPosition;
		}

		public override void OnAnimationEnd(Animator animation)
		{
			base.OnAnimationEnd(animation);
			_parent.PerformDismiss(_downView, _downPosition);
		}
	}
}
