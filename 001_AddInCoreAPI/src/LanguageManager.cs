/*
 * Looks up English and Japanese texts for messages and controls, by key, for the current language
 * id. A host attaches DetectLanguage and optionally UpdateTextControl, then calls
 * Initializelanguage. That call picks the id, builds the tables once through the nested
 * LanguageChangeManagement, and sets isReady. After that, the indexer and Get pass the current id
 * and key to LanguageChangeManagement, which reads the matching LanguageItemSet. An id with no
 * table falls back to the en-us table, while a key missing from an existing table gives null. The
 * tables are built lazily, so lookups need Initializelanguage to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AddInCoreAPI
{
    /// <summary>
    /// Holds the current language id and the events that choose it and refresh controls. All text
    /// storage lives in the nested LanguageChangeManagement instance.
    /// </summary>
    public class LanguageManager
    {
        /// <summary>
        /// Turns true only at the end of Initializelanguage. Nothing in this class resets it or
        /// checks it.
        /// </summary>
        public bool isReady = false;
        /// <summary>
        /// Backing field for Instance(). Because the constructor is public, objects made with new
        /// are separate from this one and have their own tables and event handlers.
        /// </summary>
        private static LanguageManager _instance = null;
        private LanguageChangeManagement languageManagement;

        /// <summary>
        /// The detector returns the language id to use. It selects a table only when it matches a
        /// key exactly and with the same case, "en-us" or "ja-jp".
        /// </summary>
        public delegate string DetectLanguageDelegate();
        public event DetectLanguageDelegate DetectLanguage;
        /// <summary>
        /// Handlers are expected to re-read their texts. Initializelanguage raises this event;
        /// ChangeLanguage does not.
        /// </summary>
        public delegate void UpdateTextControlDelegate();
        public event UpdateTextControlDelegate UpdateTextControl;
        /// <summary>
        /// Used when detection gives null or "". No table is keyed "en", so lookups under this id
        /// reach the en-us table only through the fallback in LanguageChangeManagement.Get.
        /// </summary>
        public string DefaultLanguageID = "en";
        /// <summary>
        /// Creates the shared object on the first call and returns that same object on every later
        /// call. No lock is taken around the null check.
        /// </summary>
        public static LanguageManager Instance()
        {
            if (_instance == null)
            {
                _instance = new LanguageManager();
            }
            return _instance;
        }
        /// <summary>
        /// Builds only the empty manager here. The text tables stay null until ReLoadResource runs
        /// from Initializelanguage.
        /// </summary>
        public LanguageManager()
        {
            languageManagement = new LanguageChangeManagement();
        }
        /// <summary>
        /// Read-only lookup that gives the same result as Get(key). Before the tables are built,
        /// the fallback path also throws, so call Initializelanguage first.
        /// </summary>
        public string this[string key]
        {
            get { return languageManagement.Get(currentLanguageID, key); }
        }

        /// <summary>
        /// Starts as "", which matches no table. It is public, so it can be set directly without
        /// the IsSupportLangauge check that ChangeLanguage applies.
        /// </summary>
        public string currentLanguageID = "";

        /// <summary>
        /// Sets the id and builds the tables. With a detector attached the sequence is: detect,
        /// build, notify handlers, apply the default if the id is empty, then the second build
        /// call, which does nothing. Without a detector, an id already in currentLanguageID is
        /// kept, and an empty one becomes DefaultLanguageID.
        /// </summary>
        public void Initializelanguage()
        {
            if (DetectLanguage != null)
            {
                // If several handlers are attached, the return value of the last one invoked
                // becomes the id. For example, a result of "ja" is stored as is, and its lookups
                // show English text through the fallback.
                currentLanguageID = DetectLanguage();
                Utility.Logging.Instance.Info("Detect Language delegate:" + currentLanguageID);
                // Raised only when a detector is attached, and before the empty-id default below
                // is applied; the tables are built first, so the handlers can read texts.
                languageManagement.ReLoadResource();
                if (UpdateTextControl != null)
                {
                    UpdateTextControl();
                }
            }
            // Catches a detector that returned nothing, as well as the initial "" when no detector
            // is attached. A non-empty id that matches no table is left unchanged.
            if (currentLanguageID == null || currentLanguageID == "")
            {
                currentLanguageID = DefaultLanguageID;
            }
            // Builds the tables when no detector is attached. Otherwise the tables already exist
            // and the call returns at once.
            languageManagement.ReLoadResource();
            isReady = true;

        }
        /// <summary>
        /// For an id with no table, returns the en-us text. For a table that lacks the key, returns
        /// null without any fallback to English.
        /// </summary>
        public string Get(string key)
        {
            return languageManagement.Get(currentLanguageID, key);
        }

        /// <summary>
        /// Switches only to ids that have a table, so before initialization, or for "en" or "ja",
        /// it returns false and keeps the old id. It raises no event, so controls keep their
        /// current text until refreshed some other way.
        /// </summary>
        public bool ChangeLanguage(string langguageID)
        {

            if (languageManagement.IsSupportLangauge(langguageID))
            {
                currentLanguageID = langguageID;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the stored id, which can be the unmatched detector result or "en" rather than
        /// the table actually used for lookups.
        /// </summary>
        public string GetLanguage()
        {
            return currentLanguageID;
        }

        /// <summary>
        /// Sets the id to "en", the same value as DefaultLanguageID, so lookups then resolve
        /// through the en-us fallback.
        /// </summary>
        private void Reset()
        {
            currentLanguageID = "en";
        }
        
        private static readonly string name = "_CurrentLanguage";
        
        /// <summary>
        /// Owns the language-id-to-table map and applies the fallback rules for missing ids.
        /// </summary>
        class LanguageChangeManagement
        {
            /// <summary>
            /// Stays null until InitializeResource runs. Get and IsSupportLangauge index it
            /// directly and depend on that having happened.
            /// </summary>
            Dictionary<string, LanguageItemSet> languages;

            public LanguageChangeManagement()
            {
            }

            /// <summary>
            /// Builds the tables only once. Later calls keep the existing tables and do not reload
            /// or rebuild them.
            /// </summary>
            public void ReLoadResource()
            {
                if (languages == null)
                {
                    InitializeResource();
                }

            }
            /// <summary>
            /// Replaces the map and fills both tables by hand. Calling it a second time directly
            /// builds fresh tables. Every key added to en-us should also be added to ja-jp, because
            /// a key missing from ja-jp returns null rather than the English text.
            /// </summary>
            public void InitializeResource()
            {
                // Uses the default case-sensitive comparer, so "EN-US" or "ja-JP" would not find a
                // table.
                languages = new Dictionary<string, LanguageItemSet>();
                
                // These two ids are the only language keys. IsSupportLangauge and the fallback in
                // Get recognize only these.
                this.languages.Add("en-us", new LanguageItemSet());
                this.languages.Add("ja-jp", new LanguageItemSet());
                
                //Set language for error mesages
                this.languages["en-us"].Insert("KeyArgumentException", "Key cannot be null");
                // Keys are unique within a table. A repeated key would make Insert return false
                // and keep the first text.
                this.languages["en-us"].Insert("MessageThreadWorkerBusyException", "The worker thread is busy");
                this.languages["en-us"].Insert("EmailArgumentException", "The E-mail cannot be null or empty");
                this.languages["en-us"].Insert("ContentIdArgumentException", "The content ID cannot be null or empty");
                this.languages["en-us"].Insert("UserIdArgumentException", "The user ID cannot be null or empty");
                this.languages["en-us"].Insert("PinArgumentException", "The PIN cannot be null or empty");
                this.languages["en-us"].Insert("CheckCodeArgumentException", "The check code cannot be null or empty");
                this.languages["en-us"].Insert("OldContentIdArgumentException", "The old content ID cannot be null or empty");
                this.languages["en-us"].Insert("FileNameArgumentException", "The filename cannot be null or empty");
                this.languages["en-us"].Insert("CanNotDecryptException", "Cannot open file");
                this.languages["en-us"].Insert("TitleError", "Error");
                this.languages["en-us"].Insert("TitleWarning", "Warning");
                this.languages["en-us"].Insert("WrongEmailFormatMessage", "Invalid E-mail address. Please re-enter.");
                this.languages["en-us"].Insert("CanNotConnectServerMessage", "Cannot connect to server");
                this.languages["en-us"].Insert("EmailNotRegisterMessage", "The E-mail address is not registered");
                this.languages["en-us"].Insert("LicenseNotRegisterMessage", "The E-mail address you entered does not have a license for this document");
                this.languages["en-us"].Insert("DocumentExpiredMessage", "This document is expired");
                this.languages["en-us"].Insert("InvalidPinCodeMessage", "The PIN is incorrect. Please try again.");
                this.languages["en-us"].Insert("ExpiredPinCodeMessage", "The PIN has expired");
                this.languages["en-us"].Insert("InvalidUserIDMessage", "The User ID is incorrect. Please try again.");
                this.languages["en-us"].Insert("LicenseDeletedMessage", "The license has been deleted");
                this.languages["en-us"].Insert("LicenseExpiredMessage", "Your License has expired");
                this.languages["en-us"].Insert("SystemErrorMessage", "An unexpected error has occurred");
                this.languages["en-us"].Insert("NotAllowToSaveMessage", "Your license does not have edit permissions");
                this.languages["en-us"].Insert("FileCorruptedMessage", "The file is corrupted");
                this.languages["en-us"].Insert("CanNotSaveDocumentMessage", "Cannot save file");
                this.languages["en-us"].Insert("OldContentIdNotFoundMessage", "Add-in cannot find the document in the server.");
                this.languages["en-us"].Insert("OldContentIdDeletedMessage", "The document was deleted from the server.");
                this.languages["en-us"].Insert("NoRevisionContentMessage", "This is not a revision of an existing document.");
                this.languages["en-us"].Insert("NotLastestRevisionContentMessage", "The document is out of date. Please get the lastest revision before using the document.");
                // The text ends with a space, which appears as-is wherever it is shown.
                this.languages["en-us"].Insert("CanNotCopyPasteMessage", "Copying of document contents is not allowed ");
                this.languages["en-us"].Insert("ConifrmChangeEmailMessage", "This document is registered to a different E-mail address. Would you like to enter another E-mail address?");
                this.languages["en-us"].Insert("ConifrmSaveFileMessage", "The file already exists. Do you want to replace the existing file?");
                this.languages["en-us"].Insert("WaitingSaveUploadMessage", "Please wait while the document is being saved");
                this.languages["en-us"].Insert("ExistedDocumentMessage", "This document is already open. Please close the document before opening again.");
                this.languages["en-us"].Insert("DisableBadAddInMessage", "Some Office add-ins must be disabled before opening this document. Click Yes to close Office and disable the the add-ins. Click No to close this document.");
                this.languages["en-us"].Insert("PrinterBlackListMessage", "You cannot use this printer to print this document.");

                this.languages["en-us"].Insert("OutOfMemoryMessage", "The system is out of memory");
                this.languages["en-us"].Insert("SaveFileException", "An error has occurred while saving this file");
                this.languages["en-us"].Insert("ReadFileException", "An error has occurred while reading this file");
                //setting up Control Language
                this.languages["en-us"].Insert("btnBrowser", "Browse");
                this.languages["en-us"].Insert("btnSave", "Save");
                this.languages["en-us"].Insert("btnDontSave", "Don't Save");
                this.languages["en-us"].Insert("btnCancel", "Cancel");
                this.languages["en-us"].Insert("btnSaveAndShare", "Save and Share");
                this.languages["en-us"].Insert("btnRegister", "Register");
                this.languages["en-us"].Insert("lblRegisterForm", "Please enter your E-mail address");
                this.languages["en-us"].Insert("btnBack", "Back");
                this.languages["en-us"].Insert("btnSubmit", "Submit");
                this.languages["en-us"].Insert("lblPinForm", "Please enter the PIN code that was just sent to your E-mail address");
                // Same value in both tables, so this tab label does not change with the language.
                this.languages["en-us"].Insert("tabHoGoHelp", "689Cloud");
                this.languages["en-us"].Insert("btnHelp", "Online Help");
                this.languages["en-us"].Insert("btnNetwork", "Network Settings");
                this.languages["en-us"].Insert("lblPleaseWait", "Please wait…");
                this.languages["en-us"].Insert("WrongFormatPath", "The format of the path is not correct");
                this.languages["en-us"].Insert("FileNameBlank", "Missing filename");
                this.languages["en-us"].Insert("DontPermissionToCreate", "You do not have permission to create this folder. Please choose another location.");
                this.languages["en-us"].Insert("MessageExtentionWord", "Extention of Word files must be .docx");
                this.languages["en-us"].Insert("MessageExtentionExcel", "Extention of Excel files must be .xlsx");
                this.languages["en-us"].Insert("MessageExtentionPPTX", "Extention of PowerPoint files must be .pptx");
                this.languages["en-us"].Insert("btUnlock", "Save as unlocked copy");
                this.languages["en-us"].Insert("btnCopy", "Copy");
                this.languages["en-us"].Insert("FileNameOpened", "The filename is the same as the original file. Please specify a different name.");
                // Ends with a line break and a space, so text appended after it starts on a new
                // line.
                this.languages["en-us"].Insert("UnlockSuccessful", "Unlocked copy has successfully been saved in \n ");
                this.languages["en-us"].Insert("btPrint", "Print");
                this.languages["en-us"].Insert("btnOK", "OK");
                this.languages["en-us"].Insert("lblPrint", "Print Dialog");
                this.languages["en-us"].Insert("lblPrinter", "Printer");
                this.languages["en-us"].Insert("lblName", "Name:");
                this.languages["en-us"].Insert("lblSettingsPrinter", "Settings");
                this.languages["en-us"].Insert("lblNumberOfCopies", "Number of Copies:");
                this.languages["en-us"].Insert("lblScaleToFit", "Scale to fit paper");
                this.languages["en-us"].Insert("SlideBorder", "Print Slide Borders");
                this.languages["en-us"].Insert("lblSlidePerPage", "Slide per page:");
                this.languages["en-us"].Insert("lblColor", "Color/grayscale:");
                this.languages["en-us"].Insert("lblOrder", "Order:");
                this.languages["en-us"].Insert("lblHorizontal", "Horizontal");
                this.languages["en-us"].Insert("lblVertical", "Vertical");
                this.languages["en-us"].Insert("PrinterNullMessage", "Please choose printer!");
                this.languages["en-us"].Insert("lblFrom", "Print Pages From");
                this.languages["en-us"].Insert("lblTo", "To");
                this.languages["en-us"].Insert("Orientation", "Orientation:");
                // Contains a line break, so the message shows on two lines.
                this.languages["en-us"].Insert("PPTX_Notsupport", "Sorry! This document do not support Microsoft Office 2007 \n Please try with Microsoft Office 2010 or higher");

                // The Japanese table repeats the English wording for the first eight argument
                // messages and for both titles. Those texts stay English even when ja-jp is
                // selected.
                this.languages["ja-jp"].Insert("KeyArgumentException", "Key cannot be null");
                this.languages["ja-jp"].Insert("MessageThreadWorkerBusyException", "The worker thread is busy");
                this.languages["ja-jp"].Insert("EmailArgumentException", "The E-mail cannot be null or empty");
                this.languages["ja-jp"].Insert("ContentIdArgumentException", "The content ID cannot be null or empty");
                this.languages["ja-jp"].Insert("UserIdArgumentException", "The user ID cannot be null or empty");
                this.languages["ja-jp"].Insert("PinArgumentException", "The PIN cannot be null or empty");
                this.languages["ja-jp"].Insert("CheckCodeArgumentException", "The check code cannot be null or empty");
                this.languages["ja-jp"].Insert("OldContentIdArgumentException", "The old content ID cannot be null or empty");
                // From this key on, most ja-jp entries hold Japanese text under the same keys as
                // the en-us table.
                this.languages["ja-jp"].Insert("FileNameArgumentException", "ファイル名が指定されていません。");
                this.languages["ja-jp"].Insert("CanNotDecryptException", "ファイルを開くことができません。");
                this.languages["ja-jp"].Insert("TitleError", "Error");
                this.languages["ja-jp"].Insert("TitleWarning", "Warning");
                this.languages["ja-jp"].Insert("WrongEmailFormatMessage", "不正なメールアドレスです。");
                this.languages["ja-jp"].Insert("CanNotConnectServerMessage", "サーバに接続できません。");
                this.languages["ja-jp"].Insert("EmailNotRegisterMessage", "メールアドレスが登録されていません。");
                this.languages["ja-jp"].Insert("LicenseNotRegisterMessage", "このドキュメントのライセンスがありません。");
                this.languages["ja-jp"].Insert("DocumentExpiredMessage", "このドキュメントは閲覧期限が切れています。");
                this.languages["ja-jp"].Insert("InvalidPinCodeMessage", "PINコードが間違っています。");
                this.languages["ja-jp"].Insert("ExpiredPinCodeMessage", "PINコードの有効期限が切れています。");
                this.languages["ja-jp"].Insert("InvalidUserIDMessage", "このメールアドレスのユーザは無効に設定されています。");
                this.languages["ja-jp"].Insert("LicenseDeletedMessage", "ライセンスが削除されました。");
                this.languages["ja-jp"].Insert("LicenseExpiredMessage", "ライセンスの有効期限が切れています。");
                this.languages["ja-jp"].Insert("SystemErrorMessage", "予期しないエラーが発生しました。");
                this.languages["ja-jp"].Insert("NotAllowToSaveMessage", "このライセンスではドキュメントを編集することができません。");
                this.languages["ja-jp"].Insert("FileCorruptedMessage", "ファイルが破損しています。");
                this.languages["ja-jp"].Insert("CanNotSaveDocumentMessage", "ファイルを保存することはできません。");
                this.languages["ja-jp"].Insert("OldContentIdNotFoundMessage", "元のドキュメントがサーバ上に存在しません。");
                this.languages["ja-jp"].Insert("OldContentIdDeletedMessage", "元のドキュメントがサーバから削除されています。");
                this.languages["ja-jp"].Insert("NoRevisionContentMessage", "このドキュメントは改版されたドキュメントではありません。");
                this.languages["ja-jp"].Insert("NotLastestRevisionContentMessage", "このドキュメントは最新の版ではないため、更新することができません。");
                this.languages["ja-jp"].Insert("CanNotCopyPasteMessage", "ドキュメントの内容をコピーすることはできません。");
                this.languages["ja-jp"].Insert("ConifrmChangeEmailMessage", "このドキュメントは入力済みのメールアドレスとは別のメールアドレスで閲覧することができます。");
                this.languages["ja-jp"].Insert("ConifrmSaveFileMessage", "既にファイルが存在します。上書きしてよろしいですか?");
                this.languages["ja-jp"].Insert("WaitingSaveUploadMessage", "ファイルを保存しています。しばらくお待ちください。");
                this.languages["ja-jp"].Insert("ExistedDocumentMessage", "同じコンテンツIDを持つドキュメントが既に開かれています。");
                this.languages["ja-jp"].Insert("DisableBadAddInMessage", "このドキュメントを開くにはいくつかのOfficeアドオンを無効にする必要があります。「はい」を選択すると、Officeアプリケーションを一度終了してアドオンを無効にします。");
                this.languages["ja-jp"].Insert("PrinterBlackListMessage", "このプリンタを印刷に使用することはできません。");

                this.languages["ja-jp"].Insert("OutOfMemoryMessage", "メモリが不足しています。");
                this.languages["ja-jp"].Insert("SaveFileException", "ファイル保存中に予期しないエラーが発生しました。");
                this.languages["ja-jp"].Insert("ReadFileException", "ファイル読み込み中に予期しないエラーが発生しました。");

                this.languages["ja-jp"].Insert("btnBrowser", "参照");
                this.languages["ja-jp"].Insert("btnSave", "保存");
                this.languages["ja-jp"].Insert("btnDontSave", "保存しない");
                this.languages["ja-jp"].Insert("btnCancel", "キャンセル");
                this.languages["ja-jp"].Insert("btnSaveAndShare", "保存して共有");
                this.languages["ja-jp"].Insert("btnRegister", "登録");
                this.languages["ja-jp"].Insert("lblRegisterForm", "メールアドレスを入力してください");
                this.languages["ja-jp"].Insert("btnBack", "戻る");
                this.languages["ja-jp"].Insert("btnSubmit", "決定");
                this.languages["ja-jp"].Insert("lblPinForm", "メールに記載されているPINコードを入力してください");
                this.languages["ja-jp"].Insert("tabHoGoHelp", "689Cloud");
                this.languages["ja-jp"].Insert("btnHelp", "オンラインヘルプ");
                this.languages["ja-jp"].Insert("btnNetwork", "ネットワーク設定");
                this.languages["ja-jp"].Insert("lblPleaseWait", "しばらくお待ちください…");
                this.languages["ja-jp"].Insert("WrongFormatPath", "パスの書式が間違っています");
                this.languages["ja-jp"].Insert("FileNameBlank", "ファイル名がありません");
                this.languages["ja-jp"].Insert("DontPermissionToCreate", "フォルダーを作成する権限がありません。他の場所を指定してください。");
                this.languages["ja-jp"].Insert("MessageExtentionWord", "ワードファイルの拡張子は.docxでなければいけません");
                this.languages["ja-jp"].Insert("MessageExtentionExcel", "エクセルファイルの拡張子は.xlsxでなければいけません");
                this.languages["ja-jp"].Insert("MessageExtentionPPTX", "PowerPointファイルの拡張子はの.pptxでなければなりません");
                this.languages["ja-jp"].Insert("btUnlock", "プロテクト解除のコピーを保存");
                this.languages["ja-jp"].Insert("btnCopy", "コピー");
                this.languages["ja-jp"].Insert("FileNameOpened", "ファイル名が元のファイルと同じです。違うファイル名を指定してください。");
                // Like the English entry, ends with a line break so appended text starts on its
                // own line.
                this.languages["ja-jp"].Insert("UnlockSuccessful", "次のフォルダにプロテクトを解除したコピーを保存しました \n ");
                this.languages["ja-jp"].Insert("btPrint", "印刷");
                this.languages["ja-jp"].Insert("btnOK", "OK");
                this.languages["ja-jp"].Insert("lblPrint", "印刷");
                this.languages["ja-jp"].Insert("lblPrinter", "プリンター");
                this.languages["ja-jp"].Insert("lblName", "名前:");
                this.languages["ja-jp"].Insert("lblSettingsPrinter", "設定");
                this.languages["ja-jp"].Insert("lblNumberOfCopies", "部数:");
                this.languages["ja-jp"].Insert("lblScaleToFit", "用紙にフィット");
                this.languages["ja-jp"].Insert("SlideBorder", "枠を印刷する");
                this.languages["ja-jp"].Insert("lblSlidePerPage", "スライド数/ページ:");
                this.languages["ja-jp"].Insert("lblColor", "カラー/グレー:");
                this.languages["ja-jp"].Insert("lblOrder", "並び:");
                this.languages["ja-jp"].Insert("lblHorizontal", "横");
                this.languages["ja-jp"].Insert("lblVertical", "縦");
                this.languages["ja-jp"].Insert("PrinterNullMessage", "プリンターを選択してください");
                this.languages["ja-jp"].Insert("lblFrom", "ページ指定");
                this.languages["ja-jp"].Insert("lblTo", "から");
                this.languages["ja-jp"].Insert("Orientation", "ページ方向:");
                this.languages["ja-jp"].Insert("PPTX_Notsupport", "このドキュメントは Microsoft Office 2007 ではサポートされていません。\n Microsoft Office 2010 以上を使用してください。");
            }
            /// <summary>
            /// Chooses the table by id and then the text by key. Only a failure in the first
            /// indexing, such as a null or unknown id or null tables, reaches the catch. A missing
            /// key inside a table returns null from LanguageItemSet.Get without raising anything.
            /// </summary>
            public string Get(string languageId, string key)
            {
                try
                {
                    // For example, Get("ja-jp", "btnSave") returns the Japanese entry, while
                    // Get("ja", "btnSave") throws KeyNotFoundException here and is served by the
                    // catch.
                    return languages[languageId].Get(key);
                }
                catch
                {
                    // Retries in the English table. If the tables were never built, this line
                    // throws as well, and that exception leaves the method.
                    return languages["en-us"].Get(key);                    
                }
            }
            
            /// <summary>
            /// True only for "en-us" and "ja-jp" after the tables exist. A null id, an unknown id,
            /// or unbuilt tables all cause an exception that is swallowed, so the method returns
            /// false.
            /// </summary>
            public bool IsSupportLangauge(string languageId)
            {
                try
                {
                    // The stored tables are never null. Reaching this test therefore means the id
                    // exists, and the comparison passes.
                    if (languages[languageId] != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }
        /// <summary>
        /// One language's key-to-text map. It turns duplicate or missing keys into return values
        /// instead of exceptions.
        /// </summary>
        class LanguageItemSet
        {
            /// <summary>
            /// Uses the default comparer, so keys match with exact case: "btnOK" finds the entry
            /// and "btnok" does not.
            /// </summary>
            Dictionary<string, string> dicLanguageItem = new Dictionary<string, string>();
            public string id { get; set; }
            /// <summary>
            /// Returns false, leaving the first value in place, when the key already exists or is
            /// null. Dictionary.Add throws in both cases.
            /// </summary>
            public bool Insert(string key, string value)
            {
                try
                {
                    this.dicLanguageItem.Add(key, value);
                    return true;
                }
                catch
                {
                    // The initial fill ignores this result, so a duplicate key in
                    // InitializeResource would go unnoticed.
                    return false;
                }
            }

            /// <summary>
            /// Returns the text, or null when the key is absent or null. Callers of the indexer or
            /// Get receive that null directly.
            /// </summary>
            public String Get(String key)
            {
                try
                {
                    // A missing key throws KeyNotFoundException here, and a null key throws
                    // ArgumentNullException. The catch below handles both.
                    return this.dicLanguageItem[key];
                }
                catch
                {
                    // Null is what LanguageChangeManagement.Get passes on. It does not fall back
                    // to en-us, because no exception reaches it.
                    return null;
                }
            }
        }
    }
}
