/*
 * Fixed user-facing messages: three texts that tell rejected keys apart by cause, and a connection
 * retry prompt that MessageService shows when the network is down.
 */
namespace MapView.Utils
{
    public static class StaticStrings
    {
        public const string INVALID_KEY = "The key you entered is not valid. Please try again or contact us at support@welriria.com.";
        public const string INVALID_EXPIRED_KEY = "The key you entered has expired. Please purchase a new one or contact us at support@welriria.com.";
        public const string INVALID_BLACKLISTED_KEY = "The key you entered is not valid. Please purchase a new one or contact us at support@welriria.com.";
        public const string TRY_AGAIN = "Please check your Internet connection and try the last operation again.";
    }
}
