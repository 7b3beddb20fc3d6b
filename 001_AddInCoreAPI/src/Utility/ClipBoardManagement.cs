/*
 * Snapshots the Windows Forms clipboard and later tells whether it has changed since that
 * snapshot. The snapshot comes from CopyClipboard and is held in the instance fields;
 * CheckClipboardChanged compares the live clipboard against it and relies on that earlier call.
 * The check compares format counts first, then audio length, image size, text and the file list,
 * stopping at the first difference. ClearClipboard drops the snapshot and empties the system
 * clipboard.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;

namespace AddInCoreAPI.Utility
{
    public class ClipBoardManagement
    {
        private Stream _audioStream;
        private Image _imageInClipBoad;
        private string _text;
        private StringCollection _fileNameCollection;
        private IDataObject _dataClipboard;

        /// <summary>
        /// Shared single instance, created on first access through Instance.
        /// </summary>
        private static ClipBoardManagement _instance;

        private ClipBoardManagement()
        {
        }

        public static ClipBoardManagement Instance
        {
            get { return _instance ?? (_instance = new ClipBoardManagement()); }
        }

        /// <summary>
        /// Any exception is logged and swallowed, so fields assigned before the failing call keep
        /// their new values while the rest keep the previous snapshot.
        /// </summary>
        public void CopyClipboard()
        {
            try
            {
                _dataClipboard = Clipboard.GetDataObject();
                _audioStream = Clipboard.GetAudioStream();
                _imageInClipBoad = Clipboard.GetImage();
                _text = Clipboard.GetText();
                _fileNameCollection = Clipboard.GetFileDropList();
            }
            catch (Exception exception)
            {
                Logging.Instance.Error("ClipboardManagement_CopyClipboard Exception ", exception);
            }
        }

        /// <summary>
        /// Any exception, including one from the comparisons, makes this report no change.
        /// </summary>
        public bool CheckClipboardChanged()
        {
            bool result = false;
            try
            {
                string[] currentFormats = Clipboard.GetDataObject().GetFormats();
                string[] oldFormats = null;
                // With no snapshot (before CopyClipboard or after ClearClipboard), oldFormats
                // stays null and the method reports a change.
                if (_dataClipboard != null)
                {
                    oldFormats = _dataClipboard.GetFormats();
                }

                if (oldFormats != null)
                {
                    // Only the number of formats is compared here, not their names, so replacing
                    // one format with another passes to the content checks.
                    if (oldFormats.Length == 0 || currentFormats.Length != oldFormats.Length)
                    {
                        result = true;
                    }
                    else
                    {
                        // The || chain stops at the first detected change, so later checks do not
                        // read the clipboard.
                        result = (CheckAudioStreamChange() || CheckImageChange() || CheckTextChange() ||
                                  CheckFileCollectionChange());
                    }
                }
                else
                {
                    result = true;
                }
            }
            catch 
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// Nulling _dataClipboard makes the next CheckClipboardChanged report a change until
        /// CopyClipboard runs again.
        /// </summary>
        public void ClearClipboard()
        {
            try
            {
                Logging.Instance.Info("** DEBUG **: ClearClipboard");

                _audioStream = null;
                _imageInClipBoad = null;
                _text = string.Empty;
                _fileNameCollection = null;
                _dataClipboard = null;
                Clipboard.Clear();
            }
            catch (Exception exception)
            {
                Logging.Instance.Error("ClipboardManagement_ClearClipboard Exception ", exception);
            }
        }

        private bool CheckAudioStreamChange()
        {
            bool result = false;
            Stream currentAudioStream = Clipboard.GetAudioStream();
            // Streams are compared by Length only; two different streams of equal length count as
            // unchanged.
            if (_audioStream != null && currentAudioStream != null)
            {
                if (_audioStream.Length != currentAudioStream.Length)
                {
                    result = true;
                }
            }
            else if (_audioStream != currentAudioStream)
            {
                result = true;
            }
            return result;
        }

        private bool CheckImageChange()
        {
            bool result = false;
            Image curentImage = Clipboard.GetImage();
            if (_imageInClipBoad != null && curentImage != null)
            {
                // Only dimensions are compared, so a different picture of the same size counts as
                // unchanged.
                if (_imageInClipBoad.Size.Height != curentImage.Height ||
                    _imageInClipBoad.Size.Width != curentImage.Width)
                {
                    result = true;
                }
            }
            else if (_imageInClipBoad != curentImage)
            {
                result = true;
            }
            // The freshly read image is used only for this comparison and is disposed here; the
            // stored snapshot image is not touched.
            if (curentImage != null)
            {
                curentImage.Dispose();
            }
            return result;
        }


        private bool CheckTextChange()
        {
            bool result = false;
            string currentText = Clipboard.GetText();
            // If either side is null, empty or whitespace, the value comparison below decides; for
            // example a stored " " against current "" differs and reports a change.
            if (!string.IsNullOrWhiteSpace(_text) && !string.IsNullOrWhiteSpace(currentText))
            {
                if (!_text.Equals(currentText))
                {
                    result = true;
                }
            }
            else if (_text != currentText)
            {
                result = true;
            }
            return result;
        }

        private bool CheckFileCollectionChange()
        {
            bool result = false;
            StringCollection currentFileNameCollection = Clipboard.GetFileDropList();
            if (_fileNameCollection != null && currentFileNameCollection != null)
            {
                // Equal counts are compared position by position; the loop keeps going after a
                // mismatch, so it checks every entry.
                if (_fileNameCollection.Count == currentFileNameCollection.Count)
                {
                    int i = 0;
                    foreach (string fileName in _fileNameCollection)
                    {
                        if (!fileName.Equals(currentFileNameCollection[i]))
                        {
                            result = true;
                        }
                        i++;
                    }
                }
                else
                {
                    result = true;
                }
            }
            else if (_fileNameCollection != currentFileNameCollection)
            {
                result = true;
            }

            return result;
        }
    }
}
