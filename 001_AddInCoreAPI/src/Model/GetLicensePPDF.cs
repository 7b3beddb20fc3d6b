/*
 * License data as returned by the server. Two setters keep derived fields in step: Offline fixes
 * the offline deadline, and DecryptFileAllow sets UnlockStatus.
 */
using System;

namespace AddInCoreAPI.Model
{
    public class GetLicensePPDF
    {
        private int _offline;
        private string _decryptFileAllow;

        public string UserID { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string InvalidPlatform { get; set; }
        public int Offline
        {
            get
            {
                return _offline;
            }
            set
            {
                // Offline counts minutes. Setting 30 at 10:00 makes DateExpiredOffline 10:30, and
                // every later assignment restarts the window from the current time.
                _offline = value;
                DateExpiredOffline = DateTime.Now.AddMinutes(_offline);
            }
        }
        public string ServerTime { get; set; }
        public string SharedDevice { get; set; }
        public DateTime DateExpiredOffline { get; set; }
        public string Key { get; set; }
        public bool Editable { get; set; }
        public bool Printable { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public string DecryptFileAllow
        {
            get
            {
                return _decryptFileAllow;
            }
            set
            {
                _decryptFileAllow = value;
                try
                {
                    if (_decryptFileAllow == null)
                    {
                        UnlockStatus = false;
                    }
                    else
                    {
                        // bool.Parse accepts "true" or "false" in any case, with surrounding
                        // whitespace. Anything else throws and is caught below, so UnlockStatus
                        // ends up false.
                        UnlockStatus = bool.Parse(_decryptFileAllow);
                    }
                }
                catch
                {
                    UnlockStatus = false;
                }

            }
        }
        /// <summary>
        /// Can also be set directly, but the next DecryptFileAllow assignment overwrites it.
        /// </summary>
        public Boolean UnlockStatus { get; set; }
    }

}
