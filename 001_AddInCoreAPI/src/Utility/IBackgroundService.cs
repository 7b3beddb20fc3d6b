/*
 * Declares a WCF service contract with a Ping call and paired start and stop operations. The pairs
 * cover drag-and-drop monitoring, disabling right-click, and clipboard blocking selected by a type
 * string.
 */
using System.ServiceModel;

namespace AddInCoreAPI.Utility
{
    [ServiceContract]
    public interface IBackgroundService
    {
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

        [OperationContract]
        void StartClipboardBlock(string type);

        [OperationContract]
        void StopClipboardBlock(string type);
    }
}
