/*
 * Declares the calls to a remote service: getting check codes and fetching licenses by user id or
 * by check code and PIN. It also creates, uploads and distributes content revisions and reads
 * owner resources and a black list, and each call returns its own response type.
 */
using AddInCoreAPI.Model;
using System;

namespace AddInCoreAPI.ICoreAPI
{
    public interface IWebServiceManager
    {
        CheckCodeResponse GetCheckCode(string host, string email, string contentId, string ownerId,string languageID);

        GetLicenseResponse GetLicenseByUserId(string host, string userId, string contentId, string ownerId);

        GetLicenseResponse GetLicenseByCheckCodeAndPin(string host, string checkCode, string pin, string contentId, string ownerId);

        CreateRevisionResponse CreateRevisionForNewContent(string host, string oldContentsId, string userId);

        UploadRevisionContentResponse UploadRevisionContent(string host, string contentId, string fileName, byte[] data, DocumentType Type);
        
        DistributeRevisionContentResponse DistributeRevisionContent(string host, string contentId, DocumentLicense documentLicense, bool isDeleteOldRevision = false);

        GetOwnerResourceResponse GetOwnerResource(string host, string ownerID);

        /// <summary>
        /// GetBlackList is the only call here that takes no host argument.
        /// </summary>
        BlackListResponse GetBlackList();
    }
}
