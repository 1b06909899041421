/*
 * A TextView that fades to 30% opacity while touched. It saves Alpha on Down and restores it on Up
 * or Cancel. It always returns the base class result, so the normal touch and click handling is
 * unchanged. The IntPtr constructor lets the runtime wrap an existing Java instance.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace WelriRia.Utils.Android
{
    public class JaFadingTextView : TextView
    {
        private float _originalAlpha;

        public JaFadingTextView(Context context) : base(context)
        {
        }

        public JaFadingTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public JaFadingTextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public JaFadingTextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }
        public JaFadingTextView(IntPtr handle, JniHandleOwnership owner) : base(handle, owner)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                // The opacity is saved at every press, so a view set to 0.5 returns to 0.5 and not
                // to 1.
                _originalAlpha = Alpha;
                Alpha = 0.3f;
            }
            else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel)
            {
                // Move events leave the view dimmed, so a drag off the view stays faded until the
                // finger lifts or the gesture is cancelled.
                Alpha = _originalAlpha;
            }
            return base.OnTouchEvent(e);
        }
    }
}
