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

        public JaFadingButton(Context context, IAttributeSet ias) : base(context, ias)
        {
        }

        public JaFadingButton(Context context, IAttributeSet ias, int i32) : base(context, ias, i32)
        {
        }

        public JaFadingButton(Context context, IAttributeSet ias, int i32a, int i32b) : base(context, ias, i32a, i32b)
        {
        }
        public JaFadingButton(IntPtr handle, JniHandleOwnership owner) : base(handle, owner)
        {
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                _originalAlpha = Alpha;
                Alpha = 0.3f;
            }
            else if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel)
            {
                Alpha = _originalAlpha;
            }
            return base.OnTouchEvent(e);
        }
    }
}
