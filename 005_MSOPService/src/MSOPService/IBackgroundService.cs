/*
 * Defines the WCF contract for the seven operations that BackgroundService implements and
 * ServiceController exposes over net.tcp. The operations use the default request-reply pattern, so
 * a caller waits for each one to return, including StartMonitoringDragAndDrop while its dialog
 * stays open.
 */
using System.ServiceModel;

namespace MSOPService {
    [ServiceContract]
    public interface IBackgroundService {
        [OperationContract]
        string Ping();
        
        [OperationContract]
        void StartMonitoringDragAndDrop();
        
        [OperationContract]
        void StopMonitoringDragAndDrop();
        
        [OperationContract]
        void StartDisableRightClick();
        
        [OperationContract]
        void StopDisableRightClick();
        
        /// <summary>
        /// BackgroundService acts on the values "pptx" and "xlsx".
        /// </summary>
        [OperationContract]
        void StartClipboardBlock(string type);
        
        [OperationContract]
        void StopClipboardBlock(string type);
    }
}
