/*
 * Builds the cells of the find-guides grid from a list of GuideFromParse items. Each call to
 * GetView inflates a new cell. The cell's views and guide are packed into a FindGuideObject stored
 * in the cell's Tag. An item with a non-blank ObjectId shows a placeholder cover and its
 * description, then starts an async cover download that calls SetCoverImage with that holder.
 * Tapping that cover opens the guide's detail screen. An item with a blank ObjectId shows the
 * buy-all cover and opens ManageKeysActivity.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using WelriRia.Utils.Android;
using MapView.Utils;
using WelriRia.Screens;
using MapView.Data;

namespace WelriRia.Screens
{
    public class FindGuideAdapter : ArrayAdapter<GuideFromParse>
    {
        Activity context;
        int _columnWidth;
        public FindGuideAdapter(Activity context, IList<GuideFromParse> objects) : 
            base(context, Android.Resource.Layout.SimpleListItem1, objects)
        {
            this.context = context;
            // The column width is read once here, so every cover this adapter scales uses the
            // width in effect when it was built.
            _columnWidth = JaApp.GridColumnWidth;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View itemView;

            var item = GetItem(position);

            // convertView is ignored, so every call makes a fresh view and holder and click
            // handlers never pile up on a reused cell.
            itemView = context.LayoutInflater.Inflate(Resource.Layout.FindGuideItem, null);

            var findObjectHolder = new FindGuideObject(item, context, itemView.FindViewById<ImageView>(Resource.Id.imageView1), itemView.FindViewById<ImageView>(Resource.Id.imageFree), itemView.FindViewById<TextView>(Resource.Id.titleTextView), item.Free);
            itemView.Tag = findObjectHolder;
            itemView.SetMinimumHeight(JaApp.GridItemHeight);


            // A null, empty or whitespace ObjectId marks the buy-all entry; the same test picks
            // the cover at the second branch below.
            if (!string.IsNullOrEmpty(item.ObjectId) && !string.IsNullOrWhiteSpace(item.ObjectId))
            {
                findObjectHolder.GuideImage.Click += (s, e) =>
                {
                    // The tapped guide is put in the static GuideFromParse.AdGuide before the
                    // detail screen opens.
                    GuideFromParse.AdGuide = findObjectHolder.GuideData;
                    var img = (ImageView)s;
                    // The array alternates keys and values: the guide id read from the image Tag,
                    // a download-button flag, the screen to open next and the screen that back
                    // returns to.
                    Navigations.NavigateTo(context, typeof(FindGuidesDetailActivity), "params",
                                                            new string[] { Navigations.PARAM_GUIDE_ID, img.Tag.ToString(),
                                                                    Navigations.PARAM_SHOW_DOWNLOAD_BUTTON, "true",
                                                                    Navigations.PARAM_GOTO_THIS, typeof(BrowseScreenActivity).FullName,
                                                                    Navigations.PARAM_GO_BACK, typeof(FindGuidesScreenActivity).FullName });

                };
            }
            else
            {
                findObjectHolder.GuideImage.Click += (s, e) =>
                {
                    Navigations.NavigateTo(context, typeof(ManageKeysActivity));
                };
            }

            if (!string.IsNullOrEmpty(item.ObjectId) && !string.IsNullOrWhiteSpace(item.ObjectId))
            {
                var defaultBmp = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.EmptyGuideCoverV2);
                var bmp = AndroidSpecificUtils.GetScaledBitmap(defaultBmp, _columnWidth);
                // The placeholder shows at once; SetCoverImage replaces it when the download
                // finishes.
                findObjectHolder.GuideImage.SetImageBitmap(bmp);
                findObjectHolder.TextView.Text = item.Description;
                GuideFromParse.DownloadImageAsync(item, findObjectHolder, ParseColumn.CoverImage, SetCoverImage);
                // The Tag is read only when the cover is tapped, so setting it after the handler
                // is attached is enough.
                findObjectHolder.GuideImage.Tag = item.GuideId;
            }
            else
            {
                Bitmap origBmp = null;

                // A failure to decode or scale the buy-all cover is only logged, which leaves that
                // cell's image empty.
                try
                {
                    origBmp = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.BuyAllGuidesCoverV2);
                    var bmp = AndroidSpecificUtils.GetScaledBitmap(origBmp, _columnWidth);
                    findObjectHolder.GuideImage.SetImageBitmap(bmp);
                }
                catch (Exception ex)
                {
                    var param = "item.GuideObject is null";

                    // The log records the decoded bitmap's size, or bmp=null when decoding itself
                    // failed.
                    if (origBmp != null)
                        param = $"Height={origBmp.Height};Width={origBmp.Width}";
                    else
                        param = $"bmp=null";

                    AnalyticsUtils.LogToInsight(ex, new System.Collections.Generic.Dictionary<string, string>() { { "Bmp params", param } });
                }
            }

            return itemView;
        }

        /// <summary>
        /// Download callback: decodes the bytes, scales them to the column width, shows them in the
        /// holder's image, and only then sets the free badge from the holder's Free flag. Any
        /// exception, such as an undecodable byte array, is logged with the scaled size or
        /// bmp=null.
        /// </summary>
        void SetCoverImage(byte[] imageBytes, object holder)
        {
            Bitmap scaledBitmap = null;
            try
            {
                var findObjectHolder = holder as FindGuideObject;
                var bmp = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                scaledBitmap = AndroidSpecificUtils.GetScaledBitmap(bmp, _columnWidth);
                findObjectHolder.GuideImage.SetImageBitmap(scaledBitmap);

                findObjectHolder.FreeImage.Visibility = findObjectHolder.Free ? ViewStates.Visible : ViewStates.Invisible;
            }
            catch (Exception ex)
            {
                var param = "SetCoverImage";
                
                if (scaledBitmap != null)
                    param = $"Height={ scaledBitmap.Height };Width={ scaledBitmap.Width}";
                else
                    param = "bmp=null";

                AnalyticsUtils.LogToInsight(ex, new System.Collections.Generic.Dictionary<string, string>() { { "Bmp params", param } });
            }
        }
    }

    /// <summary>
    /// Derives from Java.Lang.Object so it can be stored in View.Tag. It carries one cell's image
    /// views, its text view, its free flag and its guide to the click handler and the download
    /// callback.
    /// </summary>
    public class FindGuideObject : Java.Lang.Object
    {
        public ImageView GuideImage { get; private set; }
        public TextView TextView { get; private set; }
        public Activity ParentActivity { get; private set; }
        public ImageView FreeImage { get; private set; }
        public bool Free { get; private set; }
        public GuideFromParse GuideData { get; private set; }

        public FindGuideObject(GuideFromParse guideFromParse, Activity parentActivity, ImageView img, ImageView freeImage, TextView txtView, bool isFree)
        {
            GuideImage = img;
            TextView = txtView;
            ParentActivity = parentActivity;
            FreeImage = freeImage;
            Free = isFree;
            GuideData = guideFromParse;
        }
    }
}
