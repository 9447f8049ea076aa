/*
 * Follows a row's sideways swipe on a ListView. A row swiped past half the list's width, or flung,
 * slides out and then shrinks away; once the last pending row is gone the positions go to the
 * caller, highest first. A shorter swipe slides the row back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Animation;
using Android.Views;
using Android.Widget;

namespace SymeVio
{
	internal class SwipeDismissListViewTouchListener : Java.Lang.Object, View.IOnTouchListener
	{
		private int m_iSlop;
		private int m_iMinFlingVelocity;
		private int m_iMaxFlingVelocity;
		/// <summary>
		/// Duration in milliseconds for both the slide and the shrink animations.
		/// </summary>
		private long m_lAnimationTime = 150;
		private ListView m_oListView;
		private Action<int[]> m_oOnDismiss;
		/// <summary>
		/// Starts below 2 so OnTouch reads the list's width on a touch after layout; a width of 0
		/// read too early is read again on the next event.
		/// </summary>
		private int m_iViewWidth = 1;
		private List<PendingDismissData> m_oPendingDismisses = new List<PendingDismissData>();
		/// <summary>
		/// Counts shrink animations still running; pending rows are reported together only when it
		/// falls back to zero.
		/// </summary>
		private int m_iDismissAnimationRefCount = 0;
		private float m_fDownX;
		private bool m_bSwiping;
		private VelocityTracker m_oVelocityTracker;
		private int m_iDownPosition;
		private View m_oDownView;

		public SwipeDismissListViewTouchListener(ListView oListView, Action<int[]> oOnDismiss)
		{
			ViewConfiguration oConfiguration = ViewConfiguration.Get(oListView.Context);
			m_iSlop = oConfiguration.ScaledTouchSlop;
			// Sixteen times the platform's minimum fling speed, so a slow flick short of the
			// halfway distance slides back.
			m_iMinFlingVelocity = oConfiguration.ScaledMinimumFlingVelocity * 16;
			m_iMaxFlingVelocity = oConfiguration.ScaledMaximumFlingVelocity;
			m_oListView = oListView;
			m_oOnDismiss = oOnDismiss;
		}

		public bool OnTouch(View v, MotionEvent e)
		{
			if (m_iViewWidth < 2)
			{
				m_iViewWidth = m_oListView.Width;
			}

			switch (e.Action)
			{
				case MotionEventActions.Down:
					m_iDownPosition = m_oListView.PointToPosition((int)e.GetX(), (int)e.GetY());
					if (m_iDownPosition != AdapterView.InvalidPosition)
					{
						// GetChildAt counts visible rows only: with row 10 first on screen, a
						// touch on position 12 gives child 2. Returning false lets the list still
						// see the press.
						m_oDownView = m_oListView.GetChildAt(m_iDownPosition - m_oListView.FirstVisiblePosition);
						m_fDownX = e.GetX();
						m_oVelocityTracker = VelocityTracker.Obtain();
						m_oVelocityTracker.AddMovement(e);
					}
					return false;

				case MotionEventActions.Move:
					if (m_oVelocityTracker == null)
					{
						break;
					}
					m_oVelocityTracker.AddMovement(e);
					float fDeltaX = e.GetX() - m_fDownX;
					if (Math.Abs(fDeltaX) > m_iSlop)
					{
						m_bSwiping = true;
					}
					if (m_bSwiping)
					{
						m_oDownView.TranslationX = fDeltaX;
						// Fades to zero at half the width: in a 1000 px list, a 250 px drag gives
						// alpha 0.5, and 500 px or more gives 0.
						m_oDownView.Alpha = Math.Max(0f, Math.Min(1f, 1f - 2f * Math.Abs(fDeltaX) / m_iViewWidth));
						// Consuming the move keeps the list from scrolling while a row is dragged.
						return true;
					}
					break;

				case MotionEventActions.Up:
					if (m_oVelocityTracker == null)
					{
						break;
					}
					float fDistance = e.GetX() - m_fDownX;
					m_oVelocityTracker.AddMovement(e);
					m_oVelocityTracker.ComputeCurrentVelocity(1000);
					float fVelocityX = Math.Abs(m_oVelocityTracker.XVelocity);
					bool bDismiss = false;
					bool bDismissRight = false;
					// Distance wins over speed and uses integer halving. A flick needs the drag to
					// have passed the slop and a speed between the limits; its side comes from the
					// signed velocity, not the distance.
					if (Math.Abs(fDistance) > m_iViewWidth / 2)
					{
						bDismiss = true;
						bDismissRight = fDistance > 0;
					}
					else if (m_bSwiping && m_iMinFlingVelocity <= fVelocityX && fVelocityX <= m_iMaxFlingVelocity)
					{
						bDismiss = true;
						bDismissRight = m_oVelocityTracker.XVelocity > 0;
					}
					if (bDismiss)
					{
						m_oDownView.Animate().TranslationX(bDismissRight ? m_iViewWidth : -m_iViewWidth).Alpha(0).SetDuration(m_lAnimationTime).SetListener(new DownAnimatorListenerAdapter(this, m_oDownView, m_iDownPosition));
					}
					else
					{
						m_oDownView.Animate().TranslationX(0).Alpha(1).SetDuration(m_lAnimationTime).SetListener(null);
					}
					// Clears the gesture so later moves without a new press on a row are ignored.
					m_oVelocityTracker.Recycle();
					m_oVelocityTracker = null;
					m_oDownView = null;
					m_iDownPosition = AdapterView.InvalidPosition;
					m_bSwiping = false;
					break;
			}
			return false;
		}

		public void PerformDismiss(View dismissView, int dismissPosition)
		{
			ViewGroup.LayoutParams lp = dismissView.LayoutParameters;
			int iOriginalHeight = dismissView.Height;
			// The row shrinks to 1 px. The pending entry and the count are recorded before Start,
			// so an ending animation finds them.
			ValueAnimator oAnimator = ValueAnimator.OfInt(iOriginalHeight, 1).SetDuration(m_lAnimationTime);
			oAnimator.AddListener(new DismissAnimatorListenerAdapter(this, iOriginalHeight));
			oAnimator.AddUpdateListener(new AnimatorUpdateListener(dismissView, lp));
			m_oPendingDismisses.Add(new PendingDismissData(dismissPosition, dismissView));
			m_iDismissAnimationRefCount++;
			oAnimator.Start();
		}

		public void DismissAnimationEnded(int originalHeight)
		{
			m_iDismissAnimationRefCount--;
			if (m_iDismissAnimationRefCount > 0)
			{
				return;
			}
			// Sorted by PendingDismissData's own ordering before the positions are handed on.
			m_oPendingDismisses.Sort();
			m_oOnDismiss(m_oPendingDismisses.Select(p => p.position).ToArray());
			// The row views are reset after the callback, each to the height passed by the last
			// animation to end.
			foreach (PendingDismissData oPending in m_oPendingDismisses)
			{
				oPending.view.Alpha = 1;
				oPending.view.TranslationX = 0;
				ViewGroup.LayoutParams lp = oPending.view.LayoutParameters;
				lp.Height = originalHeight;
				oPending.view.LayoutParameters = lp;
			}
			m_oPendingDismisses.Clear();
		}
	}
}
