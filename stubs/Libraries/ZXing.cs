// Stand-in of ZXing.Net.Mobile for Android (ZXing.Mobile.MobileBarcodeScanner, ZXing.Result), with
// only the members WelriRia calls. There is no camera: Scan() opens the "scanner screen" and its
// result is the text the device is given by its `scan <text>` command.
// SEAMS for the device (the app never calls them):
// - MobileBarcodeScanner.DeliverScan(text): an open scan returns a Result with that text; with no
//   scan open the text waits in NextResult and the next Scan() returns it at once. An empty text
//   cancels like CancelScan.
// - MobileBarcodeScanner.CancelScan(): the open scan returns null, as the real scanner does when
//   the user backs out (the device's `back` while scanning).
// - MobileBarcodeScanner.ActiveScanner / IsScanning: the scanner whose screen is open, with its
//   CustomOverlay (UseCustomOverlay) for the device to show.
// A scan the device gives nothing to stays open; the awaiting code resumes on its own UI context.
using System.Threading.Tasks;
using Android.Content;
using Android.Views;

namespace ZXing
{
    /// <summary>A decoded barcode.</summary>
    public class Result
    {
        public Result(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

namespace ZXing.Mobile
{
    public class MobileBarcodeScanner
    {
        private static readonly object Gate = new object();
        private static MobileBarcodeScanner _active;
        private static TaskCompletionSource<Result> _pending;
        private static string _next;

        public MobileBarcodeScanner(Context context)
        {
            Context = context;
        }

        /// <summary>The context the scanner was made for.</summary>
        public Context Context { get; }

        public bool UseCustomOverlay { get; set; }

        /// <summary>Shown over the camera while scanning when UseCustomOverlay is set.</summary>
        public View CustomOverlay { get; set; }

        /// <summary>Opens the scanner; the result is the next text the device delivers, or null on cancel.</summary>
        public Task<Result> Scan()
        {
            TaskCompletionSource<Result> replaced;
            TaskCompletionSource<Result> scan;
            lock (Gate)
            {
                if (_next != null)
                {
                    var text = _next;
                    _next = null;
                    return Task.FromResult(new Result(text));
                }
                replaced = _pending;
                scan = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pending = scan;
                _active = this;
            }
            // A new scanner screen replaces one still open: that one is left without a result.
            replaced?.TrySetResult(null);
            return scan.Task;
        }

        /// <summary>SEAM: the scanner whose screen is open, or null.</summary>
        public static MobileBarcodeScanner ActiveScanner
        {
            get { lock (Gate) return _active; }
        }

        /// <summary>SEAM: whether a scan is waiting for the device.</summary>
        public static bool IsScanning
        {
            get { lock (Gate) return _pending != null; }
        }

        /// <summary>SEAM: a text delivered while no scan was open, for the next Scan().</summary>
        public static string NextResult
        {
            get { lock (Gate) return _next; }
            set { lock (Gate) _next = value; }
        }

        /// <summary>
        /// SEAM (`scan <text>`): the open scan returns <paramref name="text"/> (true), or, with no
        /// scan open, the text waits for the next Scan() (false). An empty text cancels.
        /// </summary>
        public static bool DeliverScan(string text)
        {
            if (string.IsNullOrEmpty(text))
                return CancelScan();
            TaskCompletionSource<Result> scan;
            lock (Gate)
            {
                scan = _pending;
                if (scan == null)
                {
                    _next = text;
                    return false;
                }
                _pending = null;
                _active = null;
            }
            scan.TrySetResult(new Result(text));
            return true;
        }

        /// <summary>SEAM (`back` while scanning): the open scan returns null. False when none was open.</summary>
        public static bool CancelScan()
        {
            TaskCompletionSource<Result> scan;
            lock (Gate)
            {
                scan = _pending;
                _pending = null;
                _active = null;
            }
            return scan != null && scan.TrySetResult(null);
        }
    }
}
