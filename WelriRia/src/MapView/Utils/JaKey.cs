using System;

namespace MapView.Utils
{
    public class JaKey
    {
        public bool IsForever { get; set; }
        public DateTime ExpDate;                         //Can be datetim.max if Forver==true
        public bool IsDateValid{ get; set; }             //If Forever==false then check date
        public string ProductId { get; set; }
        public string GuideDescription { get; set; }
        public bool IsExtendedTrial { get; set; }        //If true - ignore all above vars, user gets extended trial for NumberOfDaysActive
        public int DaysActive { get; set; }              //We want to know how long the user had this license, calc: DaysActive = CurrentDate - InstallationDate
        public DateTime KeyInstallDate;                  //Not used for extended trial, days count starts from expiration date. Not ser, we will calc this date after we read the key
        public int Serial { get; set; }                  //Serial number is used to transfer license between different platforms
        public int Source { get; set; }                  //Source of license
        public string Reserved1 { get; set; }            //res
        public string Reserved3 { get; set; }
        public string EncryptedKey { private get; set; }
        public string DecryptedKey { get; set; }

        //return enum
        public KeyValidationResult ValidationResult { get; set; }

        //constructor: init vars
        public JaKey()
        {
            //set default values for properties
            IsForever = false;
            IsDateValid = false;
            ProductId = "";
            GuideDescription = "";
            //by default it is not a  ExtendedTrial, others properies are zero/false
            DaysActive = 0;
            IsExtendedTrial = false;
            Reserved1 = "";
            Serial = 0;
            Source = 0;
            Reserved3 = "";
        }

        /// <summary>
        /// Get today date from a server and plus number of days active. Then save the key
        /// It is called only once, when key is installed.
        /// </summary>
        public void SetInstallDate()
        {
            // Keys with no active days skip all of this, so KeyInstallDate stays at
            // DateTime.MinValue.
            if (DaysActive <= 0)
            {
                return;
            }
            // Any failure is swallowed. If the server date call throws, nothing below runs and
            // DecryptedKey keeps its dated form. A later failure leaves KeyInstallDate already
            // set.
            try
            {
                KeyInstallDate = Activation.GetTodayDateFromServer();
                // The whole dated key is captured before DecryptedKey is overwritten, so
                // DeleteWholeKey receives the original "date,key" form rather than the stripped
                // key.
                string entireKey = this.DecryptedKey;
                int indexOfSplit = entireKey.IndexOf(',');
                // Keeps the text after the first comma, e.g. "d,ABC" becomes "ABC". With no comma
                // IndexOf gives -1, so Substring(0) leaves the key unchanged.
                DecryptedKey = entireKey.Substring(indexOfSplit + 1);//remove date: from datedkey get only key, splitter is a comma
                //remove key from disk
                Activation.DeleteWholeKey(entireKey);
                //write key to a paid file and send it to the server
                GuideUtils.SaveActivationKey(ParseMessages.MessageType.Activation, DecryptedKey, "0", "", true);
            }
            catch
            {
            }
        }
    }
}
