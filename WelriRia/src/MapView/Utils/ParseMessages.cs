/*
 * Builds, flattens and restores message records held as ParseMessage objects whose properties are
 * strings keyed by the FIELD_ constants. CreateParseMessage turns the two enums into their string
 * codes and stores one property per argument. ParseMessageToString writes the property map as
 * comma-separated key=value entries with escaped values, and ParseMessageFromString splits that
 * text back into a new message. Both creation paths take the class name from
 * GetParseMessageClassName, which depends on AppWideCode.InternalMode.
 */
using MapView.ParseRest;
using System;
using System.Linq;
using System.Text;

namespace MapView.Utils
{
    public class ParseMessages
    {
        /// <summary>
        /// GetParseMessageClassName returns this name when AppWideCode.InternalMode is true and
        /// messagesLive otherwise.
        /// </summary>
        public const string CLASS_PARSE_MESSAGE = "messages";
        public const string CLASS_PARSE_MESSAGE_LIVE = "messagesLive";

        /// <summary>
        /// Property keys used by CreateParseMessage. ParseMessageToString writes keys without
        /// escaping, so a key added here must not contain a comma or an equals sign.
        /// </summary>
        public const string FIELD_MESSAGE_TYPE = "messageType";
        public const string FIELD_INSTALLATION_DATE = "installationDate";
        public const string FIELD_VERSION = "version";
        public const string FIELD_SERIAL = "serial";
        public const string FIELD_GUIDE_ID = "guideId";
        public const string FIELD_DAYS_ACTIVE = "daysActive";
        public const string FIELD_EXPIRATION_DATE = "expirationDate";
        public const string FIELD_SOURCE = "source";
        public const string FIELD_RESERVED_1 = "reserved_1";
        public const string FIELD_GUIDE_DESCRIPTION = "guideDescription";
        public const string FIELD_RESERVED_3 = "reserved_3";
        public const string FIELD_LOCATION = "location";
        public const string FIELD_AMOUNT = "amount";
        public const string FIELD_CURRENCY = "currency";

        public const string MESSAGE_TYPE_ACTIVATION = "activation"; //user started subscription
        public const string MESSAGE_TYPE_PURCHASE = "purchase"; // user purchased a whole Guide
        public const string MESSAGE_TYPE_RESTORE = "restore"; // user restored a Guide purchase
        public const string MESSAGE_TYPE_ACTION = "action"; // other JA user actions

        /// <summary>
        /// Action takes the value after Restore, which is 4. CreateParseMessage maps each member to
        /// its MESSAGE_TYPE_ string and maps any other value, such as a cast 0, to an empty string.
        /// </summary>
        public enum MessageType
        {
            Activation = 1,
            Purchase = 2,
            Restore = 3,
            Action
        }

        /// <summary>
        /// ParseMessageFromString splits each entry on this character and keeps only the text
        /// between the first and any second occurrence as the value.
        /// </summary>
        private const char KEY_VALUE_SEPARATOR = '=';

        public const string FIELD_EVENT_TYPE = "eventType";
        public const string EVENT_TYPE_AUDIO_PLAYED = "audioPlayed";

        public const string FIELD_PHONE_DETAILS = "phoneDetails";
        public const string FIELD_USER_ID = "userId";
        public const string FIELD_USER_REAL_ID = "userRealId";
        public const string FIELD_USER_REAL_OBJECT_ID = "userRealObjectId";
        public const string FIELD_LOCATION_ID = "locationId";
        public const string FIELD_LOCATION_DESCRIPTION = "locationDescription";
        public const string FIELD_MEDIA_ID = "mediaId";
        public const string FIELD_PURCHASE_STATE = "purchaseState";
        public const string FIELD_INTERRUPTED = "interrupted";
        public const string FIELD_INTERRUPTED_LOCATION_ID = "interruptedLocationId";
        public const string FIELD_PLAYED_METHOD = "playedMethod";
        public const string FIELD_PLAYED_DATE = "playedDate";

        /// <summary>
        /// AudioPlayed is 2. Only AudioPlayed gets a string code, so Empty and any other value are
        /// stored as an empty eventType.
        /// </summary>
        public enum EventType
        {
            Empty = 1,
            AudioPlayed
        }

        /// <summary>
        /// Returns a new message. Enum values without a code are stored as empty strings. Null
        /// string arguments are stored as given, and ParseMessageToString later writes them as
        /// empty values.
        /// </summary>
        public static ParseMessage CreateParseMessage(
            MessageType messageType,
            string installationDate,
            string version,
            string serial,
            string guideId,
            string daysActive,
            string expDate,
            string source,
            string reserved1,
            string guideDescription,
            string reserved3,
            string amount,
            string currency,
            EventType eventType,
            string phoneDetails,
            string userId,
            string locationId,
            string locationDescription,
            string mediaId,
            string purchaseState,
            string interrupted,
            string interruptedLocationId,
            string playedMethod,
            string playedDate, 
            string userName,
            string userObjectId
            )
        {
            ParseMessage parseMessage = new ParseMessage(GetParseMessageClassName());

            string msgType;
            switch (messageType)
            {
                case MessageType.Activation:
                    msgType = MESSAGE_TYPE_ACTIVATION;
                    break;
                case MessageType.Purchase:
                    msgType = MESSAGE_TYPE_PURCHASE;
                    break;
                case MessageType.Restore:
                    msgType = MESSAGE_TYPE_RESTORE;
                    break;
                case MessageType.Action:
                    msgType = MESSAGE_TYPE_ACTION;
                    break;
                default:
                    msgType = "";
                    break;
            }

            string evntType;
            if (eventType == EventType.AudioPlayed)
                evntType = EVENT_TYPE_AUDIO_PLAYED; 
            else
                evntType = "";

            parseMessage.Properties[FIELD_MESSAGE_TYPE] = msgType;
            parseMessage.Properties[FIELD_INSTALLATION_DATE] = installationDate;
            parseMessage.Properties[FIELD_VERSION] = version;
            parseMessage.Properties[FIELD_SERIAL] = serial;
            parseMessage.Properties[FIELD_GUIDE_ID] = guideId;
            parseMessage.Properties[FIELD_DAYS_ACTIVE] = daysActive;
            parseMessage.Properties[FIELD_EXPIRATION_DATE] = expDate;
            parseMessage.Properties[FIELD_SOURCE] = source;
            parseMessage.Properties[FIELD_RESERVED_1] = reserved1;
            parseMessage.Properties[FIELD_GUIDE_DESCRIPTION] = guideDescription;
            parseMessage.Properties[FIELD_RESERVED_3] = reserved3;
            parseMessage.Properties[FIELD_AMOUNT] = amount;
            parseMessage.Properties[FIELD_CURRENCY] = currency;
            parseMessage.Properties[FIELD_EVENT_TYPE] = evntType;
            parseMessage.Properties[FIELD_PHONE_DETAILS] = phoneDetails;
            parseMessage.Properties[FIELD_USER_ID] = AppWideCode.UniqueId;
            parseMessage.Properties[FIELD_LOCATION_ID] = locationId;
            parseMessage.Properties[FIELD_LOCATION_DESCRIPTION] = locationDescription;
            parseMessage.Properties[FIELD_MEDIA_ID] = mediaId;
            parseMessage.Properties[FIELD_PURCHASE_STATE] = purchaseState;
            parseMessage.Properties[FIELD_INTERRUPTED] = interrupted;
            parseMessage.Properties[FIELD_INTERRUPTED_LOCATION_ID] = interruptedLocationId;
            parseMessage.Properties[FIELD_PLAYED_METHOD] = playedMethod;
            parseMessage.Properties[FIELD_PLAYED_DATE] = playedDate;
            // The userName argument is stored under userRealId, and userObjectId is stored under
            // userRealObjectId.
            parseMessage.Properties[FIELD_USER_REAL_ID] = userName;
            parseMessage.Properties[FIELD_USER_REAL_OBJECT_ID] = userObjectId;

            return parseMessage;
        }
        
        /// <summary>
        /// Writes each property as key=value followed by a comma. The value is percent-escaped so
        /// that commas or equals signs inside it cannot split the entry. Example: version 1.0 and
        /// source a,b give version=1.0,source=a%2Cb, and the text ends with a trailing comma.
        /// </summary>
        public static string ParseMessageToString(ParseMessage parseMessage)
        {
            StringBuilder sbParseMessage = new StringBuilder();

            foreach (string key in parseMessage.Properties.Keys)
            {
                string value;
                bool ret = parseMessage.Properties.TryGetValue(key, out value);
                sbParseMessage.Append(key).Append(KEY_VALUE_SEPARATOR);
                if (ret)
                    sbParseMessage.Append(Uri.EscapeDataString(value ?? ""));
                sbParseMessage.Append(',');
            }

            return sbParseMessage.ToString();
        }

        /// <summary>
        /// Reverses ParseMessageToString. The class name is not read from the text; it is chosen
        /// again from the current mode.
        /// </summary>
        public static ParseMessage ParseMessageFromString(string parseMessage)
        {
            string[] messageFields = parseMessage.Split(',');
            if (messageFields == null)
                return null;

            ParseMessage newMessage = new ParseMessage(ParseMessages.GetParseMessageClassName());
            foreach (string msgField in messageFields)
            {
                string[] keyValue = msgField.Split(KEY_VALUE_SEPARATOR);
                // An entry without an equals sign, such as the empty piece after the trailing
                // comma, splits into one part and is skipped. An entry like key= still splits into
                // two parts and produces an empty value.
                if (keyValue != null && keyValue.Length > 1)
                    newMessage.Properties[keyValue[0]] = Uri.UnescapeDataString(keyValue[1]);
            }
            return newMessage;
        }

        public static string GetParseMessageClassName()
        {
            if (AppWideCode.InternalMode)
                return CLASS_PARSE_MESSAGE;
            else
                return CLASS_PARSE_MESSAGE_LIVE;
        }
    }
}
