using AddInCoreAPI.ICoreAPI;
using RestSharp;
using AESCipherAPI;
using TranslateAPI.Service;
using TranslateAPI;
using AddInCoreAPI.IOManager;
using ContentsManagementWebserviceAPI;
using TranslateAPI.Model;
using AddInCoreAPI.Model;
using AddInCoreAPI.NetworkService;
using LoggerAPI.Service;

namespace AddInCoreAPI.NetworkService
{
    /// <summary>
    /// All behaviour comes through IUploadManager. This class declares no members of its own here.
    /// </summary>
    public class UploadManager : IUploadManager
    {
    }
}
