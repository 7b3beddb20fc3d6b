/*
 * Per-document license that adds a content ID, the last monitoring upload result and a
 * share-device limit parsed from SharedDevice.
 */
using System;

namespace AddInCoreAPI.Model
{

    public  class DocumentLicense : GetLicensePPDF
    {
        
        public DocumentLicense() : base()
        {
        }

        /// <summary>
        /// Copies the license field by field, and a null license leaves the defaults. The Offline
        /// and DecryptFileAllow setters run again, so DateExpiredOffline restarts from now and
        /// UnlockStatus is recomputed instead of copied.
        /// </summary>
        public DocumentLicense(GetLicensePPDF license)
        {
            if (license != null)
            {
                this.ExpiryDate = license.ExpiryDate;
                this.InvalidPlatform = license.InvalidPlatform;
                this.Offline = license.Offline;
                this.ServerTime = license.ServerTime;
                this.SharedDevice = license.SharedDevice;
                this.Status = license.Status;
                this.StatusDescription = license.StatusDescription;
                this.UserID = license.UserID;
                this.Key = license.Key;
                this.Editable = license.Editable;
                this.Printable = license.Printable;
                this.DecryptFileAllow = license.DecryptFileAllow;
            }
        }

        public string ContentId { get; set; }

        /// <summary>
        /// Last result of Upload Monitoring Event to Server
        /// </summary>
        public bool LastUploadSuccess { get; set; }

        /// <summary>
        /// Number of Maximum SharedDevice
        /// </summary>
        public int MaxShareDevice
        {
            get
            {
                // -1 means unreadable. "1/5" gives 5, while an empty string or "5" keeps -1. "1/x"
                // gives 0, since a failed TryParse writes 0 to its out argument.
                int maxShareDevice = -1;
                if (!String.IsNullOrEmpty(SharedDevice))
                {
                    string[] remained = SharedDevice.Split('/');
                    if (remained.Length == 2)
                        int.TryParse(remained[1], out maxShareDevice);
                }

                return maxShareDevice;
            }
        }
    }
}
