/*
 * Keeps add-in settings in one Settings.xml file under the folder from Util.GetTempFolderPath. The
 * file holds a license string and a list of logo and help-URL entries keyed by owner id, and the
 * selected entry is copied into the *Current properties. Each write serializes the whole object
 * with Util.Serialize and replaces the file with what is in memory. Each read deserializes a
 * separate instance and copies chosen fields onto this one. Callers share state through the lazily
 * created Instance. Load the list from disk with a read before WriteLogoHelpURLSettingXML so that
 * entries already in the file are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AddInCoreAPI.EncryptService;
using AddInCoreAPI.Utility;

namespace AddInCoreAPI.Model
{
    /// <summary>
    /// The object is both the settings holder and the document that gets serialized, so its public
    /// properties make up the file's content.
    /// </summary>
    public class ReadWriteSettingsXML
    {
        private static ReadWriteSettingsXML _instance;

        /// <summary>
        /// Replaced whole by WriteAccountLicenseSettingsXML; it is not merged with the previous
        /// value.
        /// </summary>
        public string _licenseInfoSetting { get; set; }

        /// <summary>
        /// Set when a new owner entry is written or when ReadCurrentLogoSettingsXML finds a match;
        /// being public, it is also written to the file.
        /// </summary>
        public string _helpURLCurrent { get; set; }

        public string _logoBase64Current { get; set; }

        public string _ownerIdCurrent { get; set; }

        /// <summary>
        /// WriteLogoHelpURLSettingXML adds an entry only when no entry has the same _ownerId, so
        /// that path keeps one entry per owner.
        /// </summary>
        public List<LogoHoGoInfor> ListLogoCaldeLiaInfor { get; set; }

        public static ReadWriteSettingsXML Instance
        {
            // Created on first access; if null is assigned through the setter, the next get builds
            // a fresh instance.
            get { return _instance ?? (_instance = new ReadWriteSettingsXML()); }
            set { _instance = value; }
        }

        public bool WriteAccountLicenseSettingsXML(string licenses)
        {
            try
            {

                string userAppDataPath = Util.GetTempFolderPath();
                // DirectoryInfo.Create also creates any missing parent folders.
                DirectoryInfo directoryInfo = new DirectoryInfo(string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}", userAppDataPath, "SettingCaldeliaAddIn"));
                // Create folder
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
                string filePath = string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}\\{2}", userAppDataPath, "SettingCaldeliaAddIn", "Settings.xml");
    
                #region Method 1
                // Reloads from disk so the stored logo list survives the rewrite; the return value
                // is ignored, so a missing or unreadable file leaves the in-memory values as they
                // are.
                ReadSettingsXML();
                #endregion

                // Remove all license. Get only current.
                _licenseInfoSetting = licenses;

                // Serializes every public property, including the *Current fields, not just the
                // license.
                string strContent = Util.Serialize(this);

                #region Method 3
                // Overwrites any existing file completely.
                File.WriteAllText(filePath, strContent);
                #endregion
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as IO or serialization, is logged and reported as false.
                Logging.Instance.Error("ReadWriteSettingsXML_WriteAccountLicenseSettingsXML Exception ", ex);
            }
            return false;
        }

        /// <summary>
        /// Adds entries from licenseXML whose ContentId is absent from licenseObject, changing
        /// licenseObject in place and returning the same reference; for example, object {A,B} plus
        /// XML {B,C} gives {A,B,C}. A null licenseXML returns licenseObject unchanged.
        /// </summary>
        private DocumentLicenseDirectory MergeObject(DocumentLicenseDirectory licenseXML, DocumentLicenseDirectory licenseObject)
        {
            var documentLicenseDirectory = licenseObject;
            if (licenseXML != null)
            {
                foreach (DocumentLicense licenseXMLItem in licenseXML.DocumentLicenseList)
                {
                    if (!documentLicenseDirectory.DocumentLicenseList.Any(t => t.ContentId.Equals(licenseXMLItem.ContentId)))
                    {
                        documentLicenseDirectory.DocumentLicenseList.Add(licenseXMLItem);
                    }
                }
            }
            return documentLicenseDirectory;
        }

        private string ParseObjectToString(DocumentLicenseDirectory licenseObject)
        {
            // Serializes, takes UTF-8 bytes, AES-encrypts with a fixed key and IV and returns
            // Base64, so equal input always yields equal output.
            string update = Util.Serialize(licenseObject);

            AESEncryptor aesEncryptor = new AESEncryptor();
            aesEncryptor.InitialVector = "YOUR_AES_IV_HERE";
            aesEncryptor.Key = "YOUR_AESKEY_HERE";
            var inputB = Encoding.UTF8.GetBytes(update);
            return Convert.ToBase64String(aesEncryptor.Encrypt(inputB));
        }


        /// <summary>
        /// Ghi logo va help url vao file Settings.xml
        /// </summary>
        public bool WriteLogoHelpURLSettingXML(string logoBase64, string helpURL, string OwnerId)
        {
            try
            {
                string userAppDataPath = Util.GetTempFolderPath();
                DirectoryInfo directoryInfo = new DirectoryInfo(string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}", userAppDataPath, "SettingCaldeliaAddIn"));
                // Create folder
                if (!directoryInfo.Exists)
                {
                    directoryInfo.Create();
                }
                string filePath = string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}\\{2}", userAppDataPath, "SettingCaldeliaAddIn", "Settings.xml");
                bool isExist = false;
                // A null list is replaced with an empty one, and isExist stays false, so the first
                // entry is always added.
                if (ListLogoCaldeLiaInfor != null)
                {
                    isExist = ListLogoCaldeLiaInfor.Any(t => string.Equals(t._ownerId, OwnerId));
                }
                else
                {
                    ListLogoCaldeLiaInfor = new List<LogoHoGoInfor>();
                }

                // For an existing owner the list and the *Current fields are left unchanged, yet
                // the file is still rewritten below.
                if (!isExist)
                {
                    LogoHoGoInfor logoCaldeLiaInfor = new LogoHoGoInfor();

                    #region Write logo to settings.xml file
                    // A null argument leaves both the entry field and the matching *Current field
                    // untouched, so *Current may mix new and earlier values.
                    if (logoBase64 != null)
                    {
                        logoCaldeLiaInfor._logoBase64 = logoBase64;
                        this._logoBase64Current = logoBase64;
                    }
                    #endregion

                    #region Write OwnerId to settings.xml file
                    if (OwnerId != null)
                    {
                        logoCaldeLiaInfor._ownerId = OwnerId;
                        this._ownerIdCurrent = OwnerId;
                    }
                    #endregion

                    #region Write help url to settings.xml file
                    // Write help url to settings.xml file
                    if (helpURL != null)
                    {
                        logoCaldeLiaInfor._helpURL = helpURL;
                        this._helpURLCurrent = helpURL;
                    }
                    #endregion

                    ListLogoCaldeLiaInfor.Add(logoCaldeLiaInfor);
                }

                // Writes only what is in memory; call ReadSettingsXML or
                // ReadCurrentLogoSettingsXML first so the list reflects the file.
                string strContent = Util.Serialize(this);
                File.WriteAllText(filePath, strContent);

                return true;
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ReadWriteSettingsXML_WriteLogoHelpURLSettingXML Exception ", ex);
            }

            return false;
        }

        /// <summary>
        /// Doc OwnerLicenseInfor va HelpURL
        /// </summary>
        public bool ReadSettingsXML()
        {
            try
            {
                string userAppDataPath = Util.GetTempFolderPath();
                string filePath = string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}\\{2}", userAppDataPath, "SettingCaldeliaAddIn", "Settings.xml");
                // When there is no file, it returns false without touching any field.
                if (File.Exists(filePath))
                {
                    #region Method 1
                    string firstLine = File.ReadAllText(filePath);
                    var values = Util.Deserialize<ReadWriteSettingsXML>((firstLine));
                    // Only the license and the list are copied; the *Current values stored in the
                    // file are ignored. If Deserialize yields null, the access throws, and the
                    // catch returns false.
                    this._licenseInfoSetting = values._licenseInfoSetting;

                    this.ListLogoCaldeLiaInfor = values.ListLogoCaldeLiaInfor;
                    return true;
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Logging.Instance.Error("ReadWriteSettingsXML_ReadSettingsXML Exception ", ex);
            }
            return false;
        }
        

        /// <summary>
        /// Doc logo va help url
        /// </summary>
        public bool ReadCurrentLogoSettingsXML(string ownerID)
        {
            try
            {
                string userAppDataPath = Util.GetTempFolderPath();
                string filePath = string.Format("{0}\\CaldeLiaAddIn.2.02\\{1}\\{2}", userAppDataPath, "SettingCaldeliaAddIn", "Settings.xml");

                // string.Format never returns null, so in practice only a null ownerID leads to
                // false here.
                if (filePath != null && ownerID != null)
                {
                    if (File.Exists(filePath))
                    {
                        #region Method 1
                        string firstLine = File.ReadAllText(filePath);
                        var values = Util.Deserialize<ReadWriteSettingsXML>((firstLine));
                        if (values != null)
                        {
                            // Takes the first entry whose owner id equals ownerID exactly.
                            var logoInfor = values.ListLogoCaldeLiaInfor.Find(t => t._ownerId.Equals(ownerID));
                            // With no match the *Current fields keep their earlier values, but the
                            // license and list below still load and the method returns true.
                            if (logoInfor != null)
                            {
                                this._helpURLCurrent = logoInfor._helpURL;
                                this._logoBase64Current = logoInfor._logoBase64;
                                this._ownerIdCurrent = logoInfor._ownerId;
                            }
                            this._licenseInfoSetting = values._licenseInfoSetting;
                            this.ListLogoCaldeLiaInfor = values.ListLogoCaldeLiaInfor;
                            return true;
                        }
                        // A null deserialization result changes nothing and returns false.
                        return false;

                        #endregion
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Read or parse failures are logged and reported as false, leaving fields that
                // were already assigned in place.
                Logging.Instance.Error("ReadWriteSettingsXML_ReadCurrentLogoSettingsXML Exception ", ex);
            }
            return false;
        }
    }
}
