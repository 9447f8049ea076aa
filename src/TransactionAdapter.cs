/*
 * Builds each list row from a Transaction by filling a horizontal LinearLayout with text columns
 * separated by thin light-grey bars. The columns are an optional 1-based position, the send and
 * match status, an optional name and an optional capture time. The setters choose which columns
 * appear, whether status colours are used and whether match results are shown. Each setting
 * affects rows built after it is set. The adapter keeps its own copy of the list it was given, so
 * later edits to the caller's list are not seen until updateData is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Locations;
using Android.Media;
using Android.Views.Accessibility;
using Android.Views.Animations;
using Android.Views.InputMethods;
using Java.IO;
using Java.Lang;
using Activity = Android.App.Activity;

namespace SymeVio
{
	internal class TransactionAdapter : BaseAdapter
	{
		private readonly Context m_oContext;

		private List<Transaction> m_oTransactions;

		/// <summary>
		/// With the defaults a row shows position, status and name, while the date column and
		/// status colours stay off.
		/// </summary>
		private bool m_bHideNameColumn;

		private bool m_bShowPositionColumn = true;

		private bool m_bShowDateColumn;

		private bool m_bShowColors;

		/// <summary>
		/// When this is false, every answered record shows Prints Sent instead of its hit result.
		/// </summary>
		private bool m_bResponseToDevice = true;

		public TransactionAdapter(Context context, List<Transaction> oTransactions)
		{
			m_oContext = context;
			m_oTransactions = new List<Transaction>(oTransactions);
		}

		/// <summary>
		/// Replaces the copy but does not notify the list itself. Rows change only when the
		/// ListView next asks for views, for example after NotifyDataSetChanged.
		/// </summary>
		public void updateData(List<Transaction> oTransactions)
		{
			m_oTransactions = new List<Transaction>(oTransactions);
		}

		public void setShowPositionColumn(bool bShowPositionColumn)
		{
			m_bShowPositionColumn = bShowPositionColumn;
		}

		public void setHideNameColumn(bool bHideNameColumn)
		{
			m_bHideNameColumn = bHideNameColumn;
		}

		public void setShowDateColumn(bool bShowDateColumn)
		{
			m_bShowDateColumn = bShowDateColumn;
		}

		public void setShowColors(bool bShowColors)
		{
			m_bShowColors = bShowColors;
		}

		public void setResponseToDevice(bool bResponseToDevice)
		{
			m_bResponseToDevice = bResponseToDevice;
		}

		public override int Count => m_oTransactions.Count();

		public override Java.Lang.Object GetItem(int position)
		{
			return m_oTransactions.ElementAt(position);
		}

		/// <summary>
		/// The id is the row's position, so ids shift when records are added or removed before it.
		/// </summary>
		public override long GetItemId(int position)
		{
			return position;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			string sStatus;
			Transaction oTransaction = m_oTransactions.ElementAt(position);

			View view;
			// Recycled rows are reused, and their old columns are cleared below so they never keep
			// another record's cells.
			if (convertView == null)
            {
				view = ((LayoutInflater)m_oContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.transaction_row, parent, false);
			}
            else
            {
				view = convertView;
			}

			LinearLayout linearLayout = view.FindViewById<LinearLayout>(Resource.Id.transactionRow);
			// The columns are rebuilt on every call because which columns exist depends on the
			// current flags.
			linearLayout.RemoveAllViews();
			linearLayout.Invalidate();
			TextView textView;
			View oSeparator;
			LinearLayout.LayoutParams layoutParams;
			int iNumColumns = 1;
			int width = 0;
			// This is the width in pixels of each grey separator bar.
			int iSeparatorWidth = 4;
			
			if (m_bShowPositionColumn)
			{
                iNumColumns++;
            }
			
			if (m_bShowDateColumn)
            {
                iNumColumns++;
            }

			if (!m_bHideNameColumn)
            {
                iNumColumns++;
            }

			// Text columns use width 0 with a weight, so the LinearLayout splits the spare width
			// by weight. With every column on, the position column gets 1 part in 16 and the
			// status, name and date columns get 5 parts each.
			width = 0;
			if (m_bShowPositionColumn)
			{
				oSeparator = new View(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(iSeparatorWidth, ViewGroup.LayoutParams.MatchParent);
				oSeparator.LayoutParameters = layoutParams;
				oSeparator.SetBackgroundColor(Color.LightGray);
				linearLayout.AddView(oSeparator);
				textView = new TextView(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(width, ViewGroup.LayoutParams.WrapContent);
				layoutParams.Weight = 1;
				textView.LayoutParameters = layoutParams;
				// The shown numbering starts at 1, while position starts at 0.
				textView.SetText((position + 1).ToString(), TextView.BufferType.Normal);
				linearLayout.AddView(textView);
			}

			oSeparator = new View(m_oContext);
			layoutParams = new LinearLayout.LayoutParams(iSeparatorWidth, ViewGroup.LayoutParams.MatchParent);
			oSeparator.LayoutParameters = layoutParams;
			oSeparator.SetBackgroundColor(Color.LightGray);
			linearLayout.AddView(oSeparator);
			textView = new TextView(m_oContext);
			layoutParams = new LinearLayout.LayoutParams(width, ViewGroup.LayoutParams.MatchParent);
			layoutParams.Weight = 5;
			textView.LayoutParameters = layoutParams;
			textView.Gravity = GravityFlags.CenterVertical;
			// An unsent record shows Error or Waiting to Send. A sent record shows Error first.
			// Otherwise it shows a result once the response is complete or pending is cleared, and
			// Waiting for Response before that. For example, a record that is sent, has no error,
			// is still pending and is not complete shows Waiting for Response.
			if (!oTransaction.getSent())
			{
				if (oTransaction.getError())
				{
					textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.Error), TextView.BufferType.Normal);
				}
				else
				{
					textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.WaitingToSend), TextView.BufferType.Normal);
				}
			}
			else if (oTransaction.getError())
			{
				textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.Error), TextView.BufferType.Normal);
			}
			else if (oTransaction.getResponseComplete() || !oTransaction.getPending())
			{
				// Hits win over possible hits. Two hits and three possible hits show Hit, zero
				// hits and three possible hits show Possible Hit, and both zero show No Hit. The
				// new-hit prefix never applies to No Hit.
				if (m_bResponseToDevice)
				{
					if (oTransaction.getNumHits() == 0)
					{
						if (oTransaction.getNumPossibleHits() == 0)
						{
							textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.NoHit), TextView.BufferType.Normal);
							if (m_bShowColors)
							{
								// Each status TextView is created new, so a colour appears only
								// when it is set here and never carries over from a recycled row.
								textView.SetBackgroundColor(parent.Resources.GetColor(Resource.Color.no_hit));
							}
						}
						else
						{
							if (oTransaction.getNewHit())
							{
								sStatus = " ! " + oTransaction.getStringForStatus(Transaction.TransactionStatus.PossibleHit);
							}
							else
							{
								sStatus = oTransaction.getStringForStatus(Transaction.TransactionStatus.PossibleHit);
							}
							textView.SetText(sStatus, TextView.BufferType.Normal);
							if (m_bShowColors)
							{
								textView.SetBackgroundColor(parent.Resources.GetColor(Resource.Color.possible_hit));
							}
						}
					}
					else
					{
						if (oTransaction.getNewHit())
						{
							sStatus = " ! " + oTransaction.getStringForStatus(Transaction.TransactionStatus.Hit);
						}
						else
						{
							sStatus = oTransaction.getStringForStatus(Transaction.TransactionStatus.Hit);
						}
						textView.SetText(sStatus, TextView.BufferType.Normal);
						if (m_bShowColors)
						{
							textView.SetBackgroundColor(parent.Resources.GetColor(Resource.Color.hit));
						}
					}
				}
				else
				{
					textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.Complete), TextView.BufferType.Normal);
				}
			}
			else
			{
				textView.SetText(oTransaction.getStringForStatus(Transaction.TransactionStatus.WaitingForResponse), TextView.BufferType.Normal);
			}
			linearLayout.AddView(textView);
			if (!m_bHideNameColumn)
			{
				oSeparator = new View(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(iSeparatorWidth, ViewGroup.LayoutParams.MatchParent);
				oSeparator.LayoutParameters = layoutParams;
				oSeparator.SetBackgroundColor(Color.LightGray);
				linearLayout.AddView(oSeparator);
				TextView oNameText = new TextView(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(width, ViewGroup.LayoutParams.WrapContent);
				layoutParams.Weight = 5;
				oNameText.LayoutParameters = layoutParams;
				if (oTransaction == null)
				{
					oNameText.SetText("", TextView.BufferType.Normal);
				}
				else
				{
					// getName falls back to the moniker when no name is set.
					oNameText.SetText(oTransaction.getName(), TextView.BufferType.Normal);
				}
				linearLayout.AddView(oNameText);
			}
			if (m_bShowDateColumn)
			{
				oSeparator = new View(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(iSeparatorWidth, ViewGroup.LayoutParams.MatchParent);
				oSeparator.LayoutParameters = layoutParams;
				oSeparator.SetBackgroundColor(Color.LightGray);
				linearLayout.AddView(oSeparator);
				TextView oDateText = new TextView(m_oContext);
				layoutParams = new LinearLayout.LayoutParams(width, ViewGroup.LayoutParams.WrapContent);
				layoutParams.Weight = 5;
				oDateText.LayoutParameters = layoutParams;
				if (oTransaction == null)
				{
					oDateText.SetText("", TextView.BufferType.Normal);
				}
				else
				{
					// The custom format gives the month and day without leading zeros and the time
					// in 24-hour form. "/" becomes the current culture's date separator, and an
					// unset time prints DateTime.MinValue.
					oDateText.SetText(oTransaction.getDTCaptured().ToString("M/d HH:mm"), TextView.BufferType.Normal);
				}
				linearLayout.AddView(oDateText);
			}

			oSeparator = new View(m_oContext);
			layoutParams = new LinearLayout.LayoutParams(iSeparatorWidth, ViewGroup.LayoutParams.MatchParent);
			oSeparator.LayoutParameters = layoutParams;
			oSeparator.SetBackgroundColor(Color.LightGray);
			linearLayout.AddView(oSeparator);
			// Odd positions, shown as rows 2, 4, 6 and so on, get the alternate background. The
			// background is set on every call because a recycled view keeps the last one it had.
			if (position % 2 == 1)
			{
				view.SetBackgroundColor(parent.Resources.GetColor(Resource.Color.alternate_row));
			}
            else
            {
				view.SetBackgroundColor(Color.White);
			}

			return view;
		}
	}
}
