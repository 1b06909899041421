namespace WelriRia.Screens.MapScreen
{
    #region

    using System;

    using Android.Content;
    using Android.Graphics;
    using Android.Util;
    using Android.Widget;

    #endregion

    /// <summary>
    /// The map screen's Buy button (layout id "BuyButton"). A click darkens it, as GuideScreenActivity's
    /// sample ribbon, until MapActivity.OnStart clears it, and hands over to MapActivity.BuyButtonOnClick.
    /// </summary>
    public class BuyImageButton : ImageButton
    {
        private MapActivity _parentView;

        /// <summary>
        /// Layout inflation needs this (Context, IAttributeSet) constructor.
        /// </summary>
        public BuyImageButton(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            this.Click += this.BuyImageButton_Click;
        }

        public void SetParentView(MapActivity parentView)
        {
            this._parentView = parentView;
        }

        private void BuyImageButton_Click(object sender, EventArgs e)
        {
            // Black at alpha 100 of 255 dims the image by about 39%.
            this.SetColorFilter(Color.Argb(100, 0, 0, 0));
            // SetParentView must be called before the first click, since _parentView starts null.
            this._parentView.BuyButtonOnClick(this);
        }
    }
}
