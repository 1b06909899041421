/*
 * Fills the browse grid with one tile per guide entry, plus the Find and Manage Purchases entries,
 * which get their own images and navigate elsewhere. LoadGuides replaces the adapter's items on
 * the UI thread from BrowseGuide data. GetView then binds each recycled tile: it lazily loads and
 * caches the cover image and title on the GuideItemObject, shows a progress bar while the guide or
 * its audio is downloading, and wires a tap to open the guide and a long press to a delete menu.
 * Tiles find their item again through the position stored in their tag.
 * WelriRiaDownloadService_DownloadChanged takes download-service reports, redraws the grid as
 * audio downloads progress and reloads it once a finished audio download completes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

using WelriRia.Utils;
using WelriRia.Utils.Android;
using WelriRia.Screens;

using MapView.Data;
using MapView.Data.Repository.InternalDataModels;
using MapView.Data.Repository.Models;
using MapView.Utils;

using Environment = System.Environment;
using Path = System.IO.Path;

namespace WelriRia
{
    public class BrowseScreenAdapter : ArrayAdapter<GuideItemObject>
    {
        /// <summary>
        /// Owning activity, used for inflating tiles, reaching the UI thread, navigating and
        /// anchoring popups.
        /// </summary>
        private readonly BrowseScreenActivity _context;
        /// <summary>
        /// Tile whose long-press menu is open; it carries the dim filter until the menu is
        /// dismissed, then it is reset to null.
        /// </summary>
        private ImageButton _currentPressedTile;
        private int _columnWidth;

        public BrowseScreenAdapter(BrowseScreenActivity context) : base(context, Android.Resource.Id.Text1) 
        {
            this._context = context;
            // Read once at construction; every tile bitmap is scaled to this width, so a later
            // change to JaApp.GridColumnWidth doesn't reach an existing adapter.
            this._columnWidth = JaApp.GridColumnWidth;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = null; 

            try
            {
                GuideItemObject item = GetItem(position);

                // Recycled views come back with their old state, so every visibility, image, text
                // and handler below is set again on each bind.
                if (convertView == null)
                {
                    view = _context.LayoutInflater.Inflate(Resource.Layout.GridViewItemLayout, null);
                }
                else
                {
                    view = convertView;
                }

                view.SetMinimumHeight(JaApp.GridItemHeight);

                var img = view.FindViewById<ImageButton>(Resource.Id.gridItemImageView);
                var textView = view.FindViewById<TextView>(Resource.Id.gridItemTextView);
                TextView downloadSize = view.FindViewById<TextView>(Resource.Id.downloadSize);
                ProgressBar downloadProgress = view.FindViewById<ProgressBar>(Resource.Id.downloadProgress);
                var downloadProgressText = view.FindViewById<TextView>(Resource.Id.downloadProgressText);

                // Progress controls start hidden and are shown again only for a guide that is
                // downloading.
                downloadProgress.Visibility = ViewStates.Gone;
                downloadSize.Visibility = ViewStates.Gone;
                downloadProgressText.Visibility = ViewStates.Gone;

                ImageView img2 = view.FindViewById<ImageView>(Resource.Id.imageView2);

                // a recycled view may come from a guide tile or from the other button
                img.Click -= OpenGuide;
                img.Click -= this.FindGuideButton_Click;
                img.Click -= this.ManagePurchasesButton_Click;
                img.LongClick -= this.DeleteGuide;

                // Button entries are recognised by a sentinel GuideFolder value; they get a
                // resource image and a click handler but no title, logo, tag or long press, and
                // return early.
                if (item.BrowseGuideObject.GuideFolder == BrowseGuide.FIND_BUTTON ||
                    item.BrowseGuideObject.GuideFolder == BrowseGuide.MANAGE_PURCHASES_BUTTON)
                {
                    if (item.BrowseGuideObject.GuideFolder == BrowseGuide.FIND_BUTTON)
                    {
                        img.Click -= this.FindGuideButton_Click;

                        var bitmap1 = BitmapFactory.DecodeResource(_context.Resources, Resource.Mipmap.images);
                        var scaledBitmap1 = AndroidSpecificUtils.GetScaledBitmap(bitmap1, _columnWidth);

                        img.SetImageBitmap(scaledBitmap1);

                        img.Click += this.FindGuideButton_Click;
                    }
                    else if (item.BrowseGuideObject.GuideFolder == BrowseGuide.MANAGE_PURCHASES_BUTTON)
                    {
                        var bitmap1 = BitmapFactory.DecodeResource(_context.Resources, Resource.Mipmap.ic_manage_purchase);
                        var scaledBitmap1 = AndroidSpecificUtils.GetScaledBitmap(bitmap1, _columnWidth);

                        img.SetImageBitmap(scaledBitmap1);

                        img.Click -= this.ManagePurchasesButton_Click;
                        img.Click += this.ManagePurchasesButton_Click;
                    }

                    textView.Text = "";
                    img2.Visibility = ViewStates.Gone;

                    return view;
                }

                // A guide counts as downloading when its guide file or its audio file has a
                // tracked DownloadAmazonFile; the lazy cover and title loading below is skipped
                // only while the guide file itself is downloading.
                bool guideNotDownloading = DownloadAmazonFile.GetDownload(item.BrowseGuideObject.GuideId, GuideFileType.Guide) == null;
                DownloadAmazonFile audioDownload = DownloadAmazonFile.GetDownload(item.BrowseGuideObject.GuideId, GuideFileType.Audio);

                bool isDownloading = audioDownload != null || !guideNotDownloading;


                img.Click -= OpenGuide;
                img.Click += OpenGuide;

                img.LongClick -= this.DeleteGuide;
                img.LongClick += this.DeleteGuide;

                // OpenGuide and DeleteGuide use this position tag to find the item behind a tapped
                // tile.
                img.Tag = new Java.Lang.Integer(position);
                img2.Visibility = IsLogoVisible(img2, item) ? ViewStates.Visible : ViewStates.Gone;

                if (isDownloading)
                {
                    downloadProgress.Visibility = ViewStates.Visible;
                    downloadSize.Visibility = ViewStates.Visible;
                    downloadProgressText.Visibility = ViewStates.Visible;

                    if (downloadProgress.Indeterminate)
                    {
                        downloadProgress.Indeterminate = false;
                    }

                    if (audioDownload != null)
                    {
                        // Only the audio download moves the bar; its progress is scaled by 0.98
                        // and truncated, so e.g. 50 shows as 49% and 100 as 98%.
                        downloadProgress.Progress = (int)(audioDownload.GetProgress() * 0.98);

                        downloadProgressText.Text = downloadProgress.Progress.ToString() + "%";
                    }

                    downloadProgress.BringToFront();
                    downloadProgressText.BringToFront();
                }

                // Cover and title are loaded once per item and cached on it; if loading leaves
                // them empty, they are tried again on the next bind.
                if (item.Image == null & guideNotDownloading)
                {
                    GetGuideTileImage(item);
                }

                if (item.Image != null)
                {
                    Bitmap scaledBitmap = AndroidSpecificUtils.GetScaledBitmap(item.Image, _columnWidth);
                    img.SetImageBitmap(scaledBitmap);
                    img.SetBackgroundColor(Color.Transparent);
                }
                else
                {
                    // With no cover yet, the tile gets a light gray placeholder so a recycled
                    // bitmap doesn't linger.
                    img.SetImageBitmap(null);
                    img.SetBackgroundColor(Color.LightGray);
                }

                if (string.IsNullOrEmpty(item.Title) & guideNotDownloading)
                {
                    GetGuideTitle(item);
                }

                if (!string.IsNullOrEmpty(item.Title))
                {
                    textView.Text = item.Title;
                }
                else
                {
                    textView.Text = "";
                }
            }
            catch (Exception exc)
            {
                // Failures while binding are only logged, and only in internal mode; the view is
                // still returned as far as it got, which is null if inflating failed.
                if (AppWideCode.InternalMode)
                {
                    Logger.LogExceptions(Lg.Downloading, exc);
                }
            }

            return view;
        }

        /// <summary>
        /// Reads the guide list on the calling thread, then swaps the adapter content on the UI
        /// thread, where adapter changes must happen. Called after a delete and from a finished
        /// audio download's OnComplete.
        /// </summary>
        public void LoadGuides()
        {
            List<BrowseGuide> guides = BrowseGuide.GetGuidesData();

            if (AppWideCode.InternalMode)
            {
                LogCat.L("LoadGuides Count " + guides.Count.ToString());
            }

            _context.RunOnUiThread(
                () =>
                    {
                        this.Clear();

                        foreach (BrowseGuide guide in guides)
                        {
                            this.Add(new GuideItemObject(guide));
                        }

                        // The activity is told to show the grid only when there are three or more
                        // entries.
                        _context.ShowGrid(guides.Count > 2);

                        this.NotifyDataSetInvalidated();
                        this.NotifyDataSetChanged();

                        if (AppWideCode.InternalMode)
                        {
                            LogCat.L("LoadGuides refersh Count " + this.Count.ToString());
                        }
                    });
        }

        /// <summary>
        /// Takes the title from the stored guide for this folder; with no stored guide, a fresh
        /// guide download is requested, and the title stays empty until a later bind.
        /// </summary>
        private static void GetGuideTitle(GuideItemObject item)
        {
            Guide guide = Guide.GetGuideOnly(item.BrowseGuideObject.GuideFolder);

            if (guide != null)
            {
                item.Title = guide.GetGuideTitle();
                return;
            }

            CheckAndRedownload(item.BrowseGuideObject.GuideId, GuideFileType.Guide);
        }

        /// <summary>
        /// Starts a download of the given file only when none is tracked for that guide and type,
        /// so repeated binds of a tile with missing files queue at most one download.
        /// </summary>
        private static void CheckAndRedownload(int guideId, GuideFileType guideFileType)
        {
            DownloadAmazonFile download = DownloadAmazonFile.GetDownload(guideId, guideFileType);

            if (download == null)
            {
                if (AppWideCode.InternalMode)
                {
                    LogCat.L("BrowseScreenAdapter.GetGuideTitle redownload guide");
                }

                DownloadAmazonFile.DownloadFile(guideId, guideFileType);
            }
            else if (AppWideCode.InternalMode)
            {
                LogCat.L("BrowseScreenAdapter.GetGuideTitle download progress " + download.GetProgress().ToString());
            }
        }

        /// <summary>
        /// Long-press handler: dims the tile and opens a popup menu. Choosing delete cancels any
        /// download, clears the guide's counters and usage, removes its folder and reloads the
        /// grid. The item is fetched at press time, so the menu acts on that item even if the list
        /// changes while the menu is open.
        /// </summary>
        private void DeleteGuide(object sender, View.LongClickEventArgs e)
        {
            _currentPressedTile = (ImageButton)sender;
            var tag = _currentPressedTile.Tag as Java.Lang.Integer;

            if (tag == null)
            {
                return;
            }

            GuideItemObject itemObject = GetItem((int)tag);
            var popup = new PopupMenu(_context, _currentPressedTile);
            // A semi-transparent black filter marks the pressed tile until the menu closes.
            _currentPressedTile.SetColorFilter(Android.Graphics.Color.Argb(100, 0, 0, 0));

            popup.Inflate(Resource.Menu.menu_info);

            popup.DismissEvent +=
                (menusender, de) =>
                    {
                        if (_currentPressedTile != null)
                        {
                            _currentPressedTile.ClearColorFilter();
                            _currentPressedTile = null;
                        }
                    };

            popup.MenuItemClick += (s1, arg1) =>
            {
                switch (arg1.Item.ItemId)
                {
                    case Resource.Id.guideDelete:

                        string guideFullPath = itemObject.BrowseGuideObject.GuideFolder;
                        // The guide id comes first from an in-progress download for this folder,
                        // then from the stored guide; if both are missing it stays 0 and only the
                        // folder is removed.
                        int guideId = 0;

                        GuideInfo guideInfo = GuideInfo.GetDownloading(guideFullPath);
                        if (guideInfo != null)
                        {
                            guideInfo.CancelDownloading();
                            guideId = guideInfo.GuideId;
                        }

                        if (guideId == 0)
                        {
                            Guide guide = Guide.GetGuideOnly(itemObject.BrowseGuideObject.GuideFolder);
                            if (guide != null)
                            {
                                guideId = guide.Id;
                            }
                        }

                        if (guideId > 0)
                        {
                            _currentPressedTile.ClearColorFilter();
                            DownloadAmazonFile.CancelDownload(guideId);

                            Guide.DeleteCounters(guideId);
                            Guide guide = Guide.GetGuideOnly(itemObject.BrowseGuideObject.GuideFolder);
                            if (guide != null)
                            {
                                guide.UsageCounter = 0;
                            }
                        }

                        // The folder is removed with all its contents, and the reload drops the
                        // tile from the grid.
                        DeleteGuideFolder(itemObject);
                        LoadGuides();
                        break;
                    default:
                        _currentPressedTile.ClearColorFilter();
                        break;
                }
            };

            popup.Show();
        }

        private static void DeleteGuideFolder(GuideItemObject itemToDelete)
        {
            if (System.IO.Directory.Exists(itemToDelete.BrowseGuideObject.GuideFolder))
            {
                System.IO.Directory.Delete(itemToDelete.BrowseGuideObject.GuideFolder, true);
            }
        }

        /// <summary>
        /// Tap handler: opens the guide screen only for a downloaded guide with a positive id; a
        /// guide that is not yet downloaded gets a still-downloading message instead.
        /// </summary>
        private void OpenGuide(object sender, EventArgs e)
        {
            var img = sender as ImageButton;
            if (img == null)
            {
                return;
            }

            int position = -1;
            // The Java integer tag set in GetView is read back as text and parsed into the
            // position.
            int.TryParse((string)img.Tag, out position);

            if (position < 0)
            {
                return;
            }

            GuideItemObject item = GetItem(position);

            if (item != null && item.BrowseGuideObject.GuideId > 0)
            {
                if (GuideData.IsDownloaded(item.BrowseGuideObject.GuideId))
                {
                    if (AppWideCode.InternalMode)
                    {
                        LogData.Log(Lg.Diagnostic, "GuideFolder " + item.BrowseGuideObject.GuideFolder + " guideId " + item.BrowseGuideObject.GuideId.ToString());
                    }

                    // The guide id is handed over through a shared static, so it must be set
                    // before navigating.
                    Parameters.Parameter1 = item.BrowseGuideObject.GuideId;

                    Navigations.NavigateTo(_context, typeof(GuideScreenActivity));
                }
                else
                {
                    MessageService.ShowMessage(_context, "Downloading", "Your WelriRia guide is still downloading. Once the blue progress bar disappears just tap on it to begin your tour.");
                }
            }
        }

        private void ManagePurchasesButton_Click(object sender, EventArgs e)
        {
            Navigations.NavigateTo(_context, typeof(ManageKeysActivity));
        }

        private void FindGuideButton_Click(object sender, EventArgs e)
        {
            FindGuidesScreenActivity.CheckAndOpen(_context);
        }

        /// <summary>
        /// The logo overlay marks a stored guide that is neither free nor paid for; button entries
        /// and folders with no stored guide never show it.
        /// </summary>
        private bool IsLogoVisible(ImageView imageView, GuideItemObject item)
        {
            bool isLogoVisible = false;

            Guide guide = Guide.GetGuideOnly(item.BrowseGuideObject.GuideFolder);

            if (item.BrowseGuideObject.GuideFolder != BrowseGuide.FIND_BUTTON && 
                item.BrowseGuideObject.GuideFolder != BrowseGuide.MANAGE_PURCHASES_BUTTON  &&
                guide != null && !GuideUtils.IsPaidFor(guide.AppleProductID) && !guide.IsFree)
            {
                isLogoVisible = true;
            }

            return isLogoVisible;
        }

        /// <summary>
        /// Handles a batch of download reports. A running audio download redraws the grid so its
        /// bar moves. A successful audio download marks the guide as in use and adds LoadGuides to
        /// the file's OnComplete, so the grid reloads once that completes. Reports for unknown or
        /// cancelling files are skipped.
        /// </summary>
        public void WelriRiaDownloadService_DownloadChanged(object sender, IEnumerable<DownloadEventArgs> e)
        {
            bool doUpdateUi = false;

            foreach (var downloadEventArgs in e)
            {
                var file = DownloadAmazonFile.GetDownloadFromTask(downloadEventArgs.DownloadUrl);

                if (file == null || file.Cancelling)
                {
                    if (AppWideCode.InternalMode)
                    {
                        Logger.Log(Lg.Downloading, "UI refresh after " + downloadEventArgs.DownloadUrl);
                    }

                    continue;
                }

                switch (downloadEventArgs.DownloadEventType)
                {
                    case DownloadStatus.Running:
                        if (file.GuideFileType == GuideFileType.Audio)
                        {
                            doUpdateUi = true;
                        }

                        break;
                    case DownloadStatus.Successful:
                        if (AppWideCode.InternalMode)
                        {
                            Log.Debug(Lg.Logger.ToString(), "BrowseScreenAdapter DownloadChanged " + downloadEventArgs.DownloadUrl + " complated");
                        }

                        try
                        {
                            if (file.GuideFileType == GuideFileType.Audio)
                            {
                                var gd = GuideData.GetGuideData(file.GuideId);
                                // Exceptions here are logged and the loop goes on with the next
                                // report.
                                gd.SetUsingNow();

                                file.OnComplete += this.LoadGuides;
                            }
                        }
                        catch (Exception exc)
                        {
                            Logger.LogExceptions(Lg.Diagnostic, exc);
                        }

                        break;
                }
            }

            if (doUpdateUi)
            {
                // Adapter notifications must run on the UI thread, and the download service raises
                // its event from timer and task threads.
                this._context.RunOnUiThread(() =>
                                            {
                                                this.NotifyDataSetInvalidated();
                                                this.NotifyDataSetChanged();
                                            });
            }
        }


        /// <summary>
        /// Linear search for the first item whose folder equals the download's full path; returns
        /// null when no tile matches.
        /// </summary>
        private GuideItemObject GetItemForDownloadFile(DownloadAmazonFile file)
        {
            for (int i = 0; i < this.Count; i++)
            {
                GuideItemObject item = this.GetItem(i);

                if (file.GuideFullPath == item.BrowseGuideObject.GuideFolder)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily decodes the guide's cover into the item; when the cover file is missing, a guide
        /// download is requested instead.
        /// </summary>
        private static void GetGuideTileImage(GuideItemObject item)
        {
            if (item.Image != null)
            {
                return;
            }

            if (item.ImagePath == null)
            {
                // The cover path defaults to cover.jpg inside the guide folder and is cached on
                // the item.
                item.ImagePath = Path.Combine(item.BrowseGuideObject.GuideFolder, "cover.jpg");
            }

            if (File.Exists(item.ImagePath))
            {
                try
                {
                    // A decode failure is swallowed, leaving Image null so the next bind tries
                    // again.
                    item.Image = BitmapFactory.DecodeFile(item.ImagePath);
                }
                catch
                {
                }
            }
            else
            {
                CheckAndRedownload(item.BrowseGuideObject.GuideId, GuideFileType.Guide);

                if (AppWideCode.InternalMode)
                {
                    LogCat.L("IMAGE FOR GUIDE " + item.BrowseGuideObject.GuideFolder + " NOT FOUND!");
                }
            }
        }
    }

    /// <summary>
    /// Adapter item holding a guide entry plus the cover path, bitmap and title that GetView fills
    /// in lazily and reuses across binds.
    /// </summary>
    public class GuideItemObject : Java.Lang.Object
    {
        public BrowseGuide BrowseGuideObject { get; set; }
        public string ImagePath { get; set; }
        public Bitmap Image { get; set; }
        public string Title { get; set; }

        public GuideItemObject(BrowseGuide guide)
        {
            this.BrowseGuideObject = guide;
        }
    }
}
