/*
 * A Button that dims to 30% opacity while pressed. On Down it saves the current Alpha and sets
 * 0.3; on Up or Cancel it restores the saved value. Every event still goes to the base handler, so
 * clicks fire normally. The IntPtr constructor lets the runtime wrap an existing Java instance.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace WelriRia.Utils.Android
{
    public class JaFadingButton : Button
    {
        private float _originalAlpha;

        public JaFadingButton(Context context) : base(context)
        {
        }

        public JaFadingButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public JaFadingButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public JaFadingButton(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }
        public JaFadingButton(IntPtr handle, JniHandleOwnership owner) : base(handle, owner)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                // The opacity is saved again on each press, so a value set earlier is kept; for
                // example, 0.8 becomes 0.3 while pressed and returns to 0.8.
                _originalAlpha = Alpha;
                Alpha = 0.3f;
            }
            else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel)
            {
                // Move events change nothing, so the button stays dimmed until the gesture ends.
                Alpha = _originalAlpha;
            }
            return base.OnTouchEvent(e);
        }
    }
}
