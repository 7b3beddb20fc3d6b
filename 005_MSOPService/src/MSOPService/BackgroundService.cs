/*
 * Implements the WCF contract. Each operation either opens or closes the drag-and-drop dialog,
 * flips a static flag on that dialog, or sets per-type flags on the ClipboardBlock singleton.
 * AddressFilterMode.Any lets the host accept messages whatever their To address.
 */
using System;
using System.Windows.Forms;
using Gma.UserActivityMonitorDemo;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace MSOPService
{
    [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
    internal class BackgroundService : IBackgroundService
    {
        public const String DragAndDropFormName = "DragAndDropDialog";

        public String Ping()
        {
            return "SERVER - Processing Ping => OK";
        }

        public void StartMonitoringDragAndDrop()
        {
            // The dialog is found by its window title; a result of 0 means none exists.
            // Application.Run then blocks this call until the dialog closes.
            if (MouseMonitor.FindWindow(null, DragAndDropFormName) == 0)
            {
                Application.Run(new DragAndDropDialog());
            }
        }

        public void StopMonitoringDragAndDrop()
        {
            // Closes the dialog by its title; a null class name lets a window of any class match.
            MouseMonitor.CloseWindow(DragAndDropFormName, null);
        }

        public void StartDisableRightClick()
        {
            // Sets a static field, so the setting holds across service calls and instances.
            DragAndDropDialog.isDisableRightClick = true;
        }

        public void StopDisableRightClick()
        {
            DragAndDropDialog.isDisableRightClick = false;
        }

        public void StartClipboardBlock(String type)
        {
            // The comparison is case-sensitive; any other value sets no flag but still starts
            // polling below, and a null type throws.
            if (type.Equals("pptx"))
            {
                ClipboardBlock.Instance().IsRunPPTX = true;
            }

            if (type.Equals("xlsx"))
            {
                ClipboardBlock.Instance().IsRunEXCEL = true;
            }

            ClipboardBlock.Instance().StartMonitoringClipboard();
        }

        /// <summary>
        /// Stops the polling thread only when no document type is still flagged.
        /// </summary>
        public void StopClipboardBlock(String type)
        {
            if (type.Equals("pptx"))
            {
                ClipboardBlock.Instance().IsRunPPTX = false;
            }

            if (type.Equals("xlsx"))
            {
                ClipboardBlock.Instance().IsRunEXCEL = false;
            }

            // With "pptx" stopped while the Excel flag is still set, the thread keeps running for
            // Excel.
            if (!ClipboardBlock.Instance().IsRunPPTX && !ClipboardBlock.Instance().IsRunEXCEL)
            {
                ClipboardBlock.Instance().StopMonitoringClipboard();
            }
        }
    }
}
