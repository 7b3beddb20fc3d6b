/*
 * Implements IUploadManager with an empty body, adding no state or behavior.
 */
using AddInCoreAPI.ICoreAPI;
using RestSharp;
using AddInCoreAPI.Model;
using AddInCoreAPI.NetworkService;

namespace AddInCoreAPI.NetworkService
{
    public class UploadManager : IUploadManager
    {
    }
}
