// Stand-in for the Android host's views and widgets (Android.Views, Android.Widget, Android.Graphics, Android.Animation):
// only what the app calls; widgets keep their state and the screen is printed by Android.Runtime.Phone.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public enum WindowFeatures
    {
        IndeterminateProgress = 5
    }

    [Flags]
    public enum GravityFlags
    {
        CenterVertical = 16
    }

    public enum SoftInput
    {
        StateVisible = 4
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    internal class MenuItem : IMenuItem
    {
        public MenuItem(int iItemId) { ItemId = iItemId; }
        public int ItemId { get; }
    }

    public class Window : Java.Lang.Object
    {
        public void SetSoftInputMode(SoftInput eMode) { }
    }

    public class View : Java.Lang.Object
    {
        internal ViewGroup m_oParent;
        internal bool m_bShown;
        internal string m_sOnClick;
        internal IOnTouchListener m_oTouchListener;

        public View(Context oContext) { Context = oContext; }
        public Context Context { get; }
        public Android.Content.Res.Resources Resources { get { return Context.Resources; } }
        public int Id { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public float TranslationX { get; set; }
        public float Alpha { get; set; } = 1;
        public Drawable Background { get; private set; }
        /// <summary>
        /// This is always null here, while on Android it is non-null once the view is attached to a
        /// window.
        /// </summary>
        public IBinder WindowToken { get { return null; } }
        /// <summary>
        /// Nothing is measured here: width is the parent's, or 480 at the root, and height is the
        /// layout height if positive, else 48; Android measures and lays out each view.
        /// </summary>
        public int Width { get { return m_oParent?.Width ?? 480; } }
        public int Height { get { return LayoutParameters.Height > 0 ? LayoutParameters.Height : 48; } }
        public event EventHandler Click;

        // Non-null once the view is in a shown window, as on Android.
        public Handler Handler
        {
            get
            {
                View oRoot = this;
                while (oRoot.m_oParent != null)
                    oRoot = oRoot.m_oParent;
                return oRoot.m_bShown ? Phone.UiHandler : null;
            }
        }

        public void SetBackgroundColor(Color oColor) { Background = new Drawable { m_oColor = oColor }; }
        public bool RequestFocus() { return true; }
        public void Invalidate() { }
        public void SetOnTouchListener(IOnTouchListener oListener) { m_oTouchListener = oListener; }
        public ViewPropertyAnimator Animate() { return new ViewPropertyAnimator(this); }
        public virtual View FindViewById(int iId) { return Id == iId ? this : null; }
        public T FindViewById<T>(int iId) where T : View { return (T)FindViewById(iId); }

        internal void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            if (m_sOnClick != null)
                Context.GetType().GetMethod(m_sOnClick).Invoke(Context, new object[] { this });
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> m_oChildren = new List<View>();

        public ViewGroup(Context oContext) : base(oContext) { }
        public int ChildCount { get { return m_oChildren.Count; } }
        public View GetChildAt(int iIndex) { return iIndex >= 0 && iIndex < m_oChildren.Count ? m_oChildren[iIndex] : null; }

        public void AddView(View oChild)
        {
            oChild.m_oParent = this;
            m_oChildren.Add(oChild);
        }

        public void RemoveAllViews()
        {
            m_oChildren.ForEach(c => c.m_oParent = null);
            m_oChildren.Clear();
        }

        public override View FindViewById(int iId)
        {
            return base.FindViewById(iId) ?? m_oChildren.Select(c => c.FindViewById(iId)).FirstOrDefault(v => v != null);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int iWidth, int iHeight)
            {
                Width = iWidth;
                Height = iHeight;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context m_oContext;
        public LayoutInflater(Context oContext) { m_oContext = oContext; }
        /// <summary>
        /// The root and attach flag are ignored and the inflated view is returned alone; Android
        /// with attachToRoot true adds it to the root and returns the root.
        /// </summary>
        public View Inflate(int iResource, ViewGroup oRoot, bool bAttachToRoot) { return Phone.Inflate(m_oContext, iResource); }
    }

    public class MotionEvent : Java.Lang.Object
    {
        private readonly float m_fX;
        private readonly float m_fY;

        internal MotionEvent(MotionEventActions eAction, long lEventTime, float fX, float fY)
        {
            Action = eAction;
            EventTime = lEventTime;
            m_fX = fX;
            m_fY = fY;
        }

        public MotionEventActions Action { get; }
        public long EventTime { get; }
        public float GetX() { return m_fX; }
        public float GetY() { return m_fY; }
    }

    // Velocity over the movements added, from the first to the last.
    public class VelocityTracker : Java.Lang.Object
    {
        private readonly List<MotionEvent> m_oMoves = new List<MotionEvent>();

        public static VelocityTracker Obtain() { return new VelocityTracker(); }
        public float XVelocity { get; private set; }
        public void AddMovement(MotionEvent oEvent) { m_oMoves.Add(oEvent); }
        public void Recycle() { m_oMoves.Clear(); }

        public void ComputeCurrentVelocity(int iUnits)
        {
            // Only the first and last movements count: moves at 0 ms with x 20 and at 200 ms with
            // x 420, with units 1000, give 400 × 1000 / 200 = 2000. Android fits recent history
            // instead, and with no movement added it reports 0 where Last throws here.
            long lTime = m_oMoves.Last().EventTime - m_oMoves.First().EventTime;
            XVelocity = lTime > 0 ? (m_oMoves.Last().GetX() - m_oMoves.First().GetX()) * iUnits / lTime : 0;
        }
    }

    public class ViewConfiguration : Java.Lang.Object
    {
        public static ViewConfiguration Get(Context oContext) { return new ViewConfiguration(); }
        /// <summary>
        /// These are fixed pixel values, whereas Android scales touch slop and fling velocities by
        /// the screen density.
        /// </summary>
        public int ScaledTouchSlop { get { return 8; } }
        public int ScaledMinimumFlingVelocity { get { return 50; } }
        public int ScaledMaximumFlingVelocity { get { return 8000; } }
    }

    // Runs to its end on the UI thread, after the calls that set it up.
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        private float? m_fTranslationX;
        private float? m_fAlpha;
        private Animator.IAnimatorListener m_oListener;

        internal ViewPropertyAnimator(View oView)
        {
            // The end values are set in one step on a later turn of the UI queue and the duration
            // is ignored. The listener gets null where Android passes an Animator, and Android
            // animates frame by frame.
            Phone.Post(() =>
            {
                oView.TranslationX = m_fTranslationX ?? oView.TranslationX;
                oView.Alpha = m_fAlpha ?? oView.Alpha;
                m_oListener?.OnAnimationEnd(null);
            });
        }

        public ViewPropertyAnimator TranslationX(float fValue) { m_fTranslationX = fValue; return this; }
        public ViewPropertyAnimator Alpha(float fValue) { m_fAlpha = fValue; return this; }
        public ViewPropertyAnimator SetDuration(long lDuration) { return this; }
        public ViewPropertyAnimator SetListener(Animator.IAnimatorListener oListener) { m_oListener = oListener; return this; }
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags
    {
        Forced = 2
    }

    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool ShowSoftInput(View oView, ShowFlags eFlags) { Console.WriteLine("(keyboard shown)"); return true; }
        public void ToggleSoftInput(ShowFlags eShow, HideSoftInputFlags eHide) { Console.WriteLine("(keyboard toggled)"); }
        public bool HideSoftInputFromWindow(IBinder oToken, HideSoftInputFlags eFlags) { Console.WriteLine("(keyboard hidden)"); return true; }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private string m_sText;
        public static Toast MakeText(Context oContext, string sText, ToastLength eDuration) { return new Toast { m_sText = sText }; }
        public void Show() { Phone.Toasts.Add(m_sText); }
    }

    public class TextView : View
    {
        public TextView(Context oContext) : base(oContext) { }
        public string Text { get; set; } = "";
        public GravityFlags Gravity { get; set; }
        public void SetText(string sText, BufferType eType) { Text = sText; }

        public enum BufferType
        {
            Normal = 0
        }
    }

    public class EditText : TextView
    {
        public EditText(Context oContext) : base(oContext) { }
    }

    public class Button : TextView
    {
        public Button(Context oContext) : base(oContext) { }
    }

    public class TextSwitcher : TextView
    {
        public TextSwitcher(Context oContext) : base(oContext) { }
        /// <summary>
        /// Here this is a text view whose text changes at once; Android's TextSwitcher is a
        /// ViewSwitcher that animates between two TextView children.
        /// </summary>
        public void SetText(string sText) { Text = sText; }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context oContext) : base(oContext) { }
        public int Progress { get; set; }
    }

    public class ImageView : View
    {
        internal Bitmap m_oBitmap;

        public ImageView(Context oContext) : base(oContext) { }
        public void SetImageBitmap(Bitmap oBitmap) { m_oBitmap = oBitmap; }
        public void SetScaleType(ScaleType oScaleType) { }

        public class ScaleType : Java.Lang.Object
        {
            public static ScaleType FitCenter { get; } = new ScaleType();
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context oContext) : base(oContext) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int iWidth, int iHeight) : base(iWidth, iHeight) { }
            public float Weight { get; set; }
        }
    }

    public class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;

        public AdapterView(Context oContext) : base(oContext) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal void PerformItemClick(int iPosition)
        {
            // Id is the position here rather than the adapter's GetItemId.
            ItemClick?.Invoke(this, new ItemClickEventArgs { View = GetChildAt(iPosition), Position = iPosition, Id = iPosition });
        }

        public class ItemClickEventArgs : EventArgs
        {
            public View View { get; set; }
            public int Position { get; set; }
            public long Id { get; set; }
        }
    }

    // Holds one row view per adapter item, asked for again (recycled) whenever the adapter's data changes.
    public class ListView : AdapterView
    {
        private BaseAdapter m_oAdapter;

        public ListView(Context oContext) : base(oContext) { }
        /// <summary>
        /// Every item has a row child and nothing scrolls, so this is always 0; Android creates
        /// rows only for the visible part.
        /// </summary>
        public int FirstVisiblePosition { get { return 0; } }

        public BaseAdapter Adapter
        {
            get { return m_oAdapter; }
            set
            {
                m_oAdapter = value;
                // A null adapter throws here, while Android accepts null.
                m_oAdapter.m_oLists.Add(this);
                Layout();
            }
        }

        internal void Layout()
        {
            List<View> oOld = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
            RemoveAllViews();
            for (int i = 0; i < m_oAdapter.Count; i++)
                AddView(m_oAdapter.GetView(i, i < oOld.Count ? oOld[i] : null, this));
        }

        public int PointToPosition(int iX, int iY)
        {
            for (int i = 0, iTop = 0; i < ChildCount; iTop += GetChildAt(i).Height, i++)
            {
                if (iY >= iTop && iY < iTop + GetChildAt(i).Height)
                    return i;
            }
            return InvalidPosition;
        }

        // A finger put on row N, moved DX pixels to the side over 200 ms, then lifted.
        internal void PerformSwipe(int iRow, int iDeltaX)
        {
            float fY = Enumerable.Range(0, iRow).Sum(i => GetChildAt(i).Height) + 5;
            m_oTouchListener.OnTouch(this, new MotionEvent(MotionEventActions.Down, 0, 20, fY));
            for (int iStep = 1; iStep <= 4; iStep++)
                m_oTouchListener.OnTouch(this, new MotionEvent(MotionEventActions.Move, iStep * 50, 20 + iDeltaX * iStep / 4, fY));
            m_oTouchListener.OnTouch(this, new MotionEvent(MotionEventActions.Up, 200, 20 + iDeltaX, fY));
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        internal readonly List<ListView> m_oLists = new List<ListView>();

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        /// <summary>
        /// Rows are rebuilt at once on the calling thread, whereas Android only marks the list for
        /// a later layout pass.
        /// </summary>
        public void NotifyDataSetChanged() { m_oLists.ForEach(l => l.Layout()); }
    }

    public class ArrayAdapter<T> : BaseAdapter
    {
        private readonly Context m_oContext;
        private readonly int m_iLayout;
        private readonly List<T> m_oItems = new List<T>();

        public ArrayAdapter(Context oContext, int iLayout)
        {
            m_oContext = oContext;
            m_iLayout = iLayout;
        }

        public override int Count { get { return m_oItems.Count; } }
        public override Java.Lang.Object GetItem(int position) { return new Java.Lang.Object { m_oValue = m_oItems[position] }; }
        public override long GetItemId(int position) { return position; }

        public void Add(T oItem)
        {
            m_oItems.Add(oItem);
            NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            TextView oView = (TextView)(convertView ?? Phone.Inflate(m_oContext, m_iLayout));
            oView.Text = m_oItems[position].ToString();
            return oView;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly uint m_iArgb;

        public Color(uint iArgb) { m_iArgb = iArgb; }
        public static Color LightGray { get { return new Color(0xFFD3D3D3); } }
        public static Color White { get { return new Color(0xFFFFFFFF); } }
        public static Color ParseColor(string sColor) { return new Color(Convert.ToUInt32(sColor.TrimStart('#').PadLeft(8, 'F'), 16)); }
        public override string ToString() { return "#" + m_iArgb.ToString("X8"); }
    }

    public class Bitmap : Java.Lang.Object
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public override string ToString() { return "bitmap " + Width + "x" + Height; }
    }

    // Reads the size from a BMP or PNG header; other bytes are no image.
    public static class BitmapFactory
    {
        public static Bitmap DecodeByteArray(byte[] oData, int iOffset, int iLength)
        {
            // Only BMP and PNG sizes are read and no pixels are decoded; JPEG, GIF, WebP and other
            // formats Android decodes give null here.
            if (iLength >= 26 && oData[iOffset] == 'B' && oData[iOffset + 1] == 'M')
                return new Bitmap { Width = BitConverter.ToInt32(oData, iOffset + 18), Height = Math.Abs(BitConverter.ToInt32(oData, iOffset + 22)) };
            if (iLength >= 24 && oData[iOffset] == 0x89 && oData[iOffset + 1] == 'P' && oData[iOffset + 2] == 'N' && oData[iOffset + 3] == 'G')
                return new Bitmap { Width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(oData.AsSpan(iOffset + 16)), Height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(oData.AsSpan(iOffset + 20)) };
            return null;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        internal Color m_oColor;
        public void SetCallback(Java.Lang.Object oCallback) { }
    }
}

namespace Android.Animation
{
    public abstract class Animator : Java.Lang.Object
    {
        public interface IAnimatorListener
        {
            void OnAnimationEnd(Animator animation);
        }
    }

    public abstract class AnimatorListenerAdapter : Java.Lang.Object, Animator.IAnimatorListener
    {
        public virtual void OnAnimationEnd(Animator animation) { }
    }

    // Started on the UI thread, it steps its int values from first to last, then calls the end listeners.
    public class ValueAnimator : Animator
    {
        private int[] m_iValues;
        private readonly List<IAnimatorListener> m_oListeners = new List<IAnimatorListener>();
        private readonly List<IAnimatorUpdateListener> m_oUpdateListeners = new List<IAnimatorUpdateListener>();

        public static ValueAnimator OfInt(params int[] iValues) { return new ValueAnimator { m_iValues = iValues }; }
        public Java.Lang.Object AnimatedValue { get; private set; }
        public ValueAnimator SetDuration(long lDuration) { return this; }
        public void AddListener(IAnimatorListener oListener) { m_oListeners.Add(oListener); }
        public void AddUpdateListener(IAnimatorUpdateListener oListener) { m_oUpdateListeners.Add(oListener); }

        public void Start()
        {
            Phone.Post(() =>
            {
                // There are five evenly spaced steps from the first to the last value, with middle
                // values and duration ignored: OfInt(0, 100) gives 0, 25, 50, 75, 100. Android
                // times steps by frame along an accelerate-decelerate curve through every value.
                for (int iStep = 0; iStep <= 4; iStep++)
                {
                    AnimatedValue = m_iValues[0] + (m_iValues[m_iValues.Length - 1] - m_iValues[0]) * iStep / 4;
                    m_oUpdateListeners.ForEach(l => l.OnAnimationUpdate(this));
                }
                m_oListeners.ForEach(l => l.OnAnimationEnd(this));
            });
        }

        public interface IAnimatorUpdateListener
        {
            void OnAnimationUpdate(ValueAnimator animation);
        }
    }
}
