/*
 * Wraps a set of remote HTTP endpoints behind IWebServiceManager. Each public method checks its
 * required arguments, fills a dictionary of form fields and sends it through PostRequest or
 * PostRequestUploadFile. Those helpers build a RestSharp POST request and pass it to BaseRequest,
 * which runs it on a new RestClient. Results come back as response objects holding the exception,
 * the HTTP status and the deserialized model rather than being thrown, so callers must check
 * ErrorException. Failed argument checks never reach the network and set an ArgumentException on
 * the returned object. The two license lookups share a static lock, so only one license request is
 * in flight at a time across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RestSharp;
using AddInCoreAPI.ICoreAPI;
using AddInCoreAPI.Model;
using AddInCoreAPI.Utility;

namespace AddInCoreAPI.NetworkService
{
    public class WebServiceManager : IWebServiceManager
    {
        /// <summary>
        /// Static, so it is shared by every WebServiceManager instance. It is taken only around the
        /// two license calls, which serializes concurrent license lookups from any thread.
        /// </summary>
        private static readonly object _lockAPICall = new object();
        /// <summary>
        /// Backing field for Instance. Because the constructor is public, other instances can also
        /// exist, and they share only the static lock with this one.
        /// </summary>
        private static IWebServiceManager _instance;

        public WebServiceManager()
        {
        }

        public static IWebServiceManager Instance
        {
            // The first access creates the manager and stores it, and every later access returns
            // that same object.
            get { return _instance ?? (_instance = new WebServiceManager()); }
        }

        #region Public Implementation Methods

        /// <summary>
        /// Only the email is checked. A null, empty or whitespace email returns at once with an
        /// ArgumentException and sends nothing, while contentId, ownerId and languageID go out as
        /// given, even when blank.
        /// </summary>
        public CheckCodeResponse GetCheckCode(string host,
                                              string email, string contentId, string ownerId, string languageID)
        {
            var checkCodeResponse = new CheckCodeResponse();

            if (!string.IsNullOrWhiteSpace(email))
            {
                var parameterRequest = new Dictionary<string, object>();
                parameterRequest.Add("beppdf.MailAddress", email);
                parameterRequest.Add("beppdf.ContentsID", contentId);
                // "win" and "XML" are fixed and sent on every license and mail call, so callers
                // cannot change them.
                parameterRequest.Add("beppdf.OS", "win");
                parameterRequest.Add("beppdf.Language", languageID);
                parameterRequest.Add("beppdf.OwnerID", ownerId);
                parameterRequest.Add("beppdf.ResponseType", "XML");
                parameterRequest.Add("beppdf.MailType", 2);

                IRestResponse<BookendMailPPDF>
                    response = this.PostRequest<BookendMailPPDF>(host, "BookendMailPPDF",
                        parameterRequest);

                // The transport result is copied field by field; CheckCodeModel may be null when
                // the call failed or the body could not be deserialized.
                checkCodeResponse.ErrorException = response.ErrorException;
                checkCodeResponse.StatusCode = response.StatusCode;
                checkCodeResponse.CheckCodeModel = response.Data;
            }
            else
            {
                checkCodeResponse.ErrorException = new ArgumentException("EmailArgumentException");
            }

            return checkCodeResponse;
        }

        /// <summary>
        /// userId is checked before contentId, so when both are blank only the user id error is
        /// reported. ownerId is not checked and is sent as is.
        /// </summary>
        public GetLicenseResponse GetLicenseByUserId(string host,
                                                            string userId, string contentId, string ownerId)
        {
            Logging.Instance.Info("WebServiceManager_GetLicenseByUserId RequestParameter: " + "host=" + host + " userId=" + userId + " contentId=" + contentId + " ownerId=" + ownerId);
            var getLicenseResponse = new GetLicenseResponse();

            if (string.IsNullOrWhiteSpace(userId))
            {
                getLicenseResponse.ErrorException = new ArgumentException("UserIdArgumentException");
            }
            else if (string.IsNullOrWhiteSpace(contentId))
            {
                getLicenseResponse.ErrorException = new ArgumentException("ContentIdArgumentException");
            }
            else
            {
                var parameterRequest = new Dictionary<string, object>();
                parameterRequest.Add("beppdf.UserID", userId);
                parameterRequest.Add("beppdf.ContentsID", contentId);
                parameterRequest.Add("beppdf.OS", "win");
                parameterRequest.Add("beppdf.OwnerID", ownerId);
                parameterRequest.Add("beppdf.LibraryID", "YOUR_LIBRARY_ID");
                parameterRequest.Add("beppdf.ResponseType", "XML");

                IRestResponse<GetLicensePPDF> response = null;

                // The shared lock is held for the whole network round trip. A slow server
                // therefore blocks every other license lookup, including
                // GetLicenseByCheckCodeAndPin, until this call finishes or reaches
                // Constant.TimeOut.
                lock (_lockAPICall)
                {
                    Logging.Instance.Warn("Call Bookend GetLicensePPDF API - WebServiceManager_GetLicenseByUserId");
                    response = this.PostRequest<GetLicensePPDF>(host,
                                                                "GetLicensePPDF",
                                                                parameterRequest);
                }

                // When response is null, the returned object keeps its default status and has no
                // model or exception.
                if (response != null)
                {
                    getLicenseResponse.ErrorException = response.ErrorException;
                    getLicenseResponse.StatusCode = response.StatusCode;
                    getLicenseResponse.LicenseModel = response.Data;
                }

                // The response line is logged only when a model was deserialized, so a failed call
                // leaves just the request log line.
                if (getLicenseResponse.LicenseModel != null)
                    Logging.Instance.Info("WebServiceManager_GetLicenseByUserId ResponseParameter: " + 
                                      "StatusCode=" + getLicenseResponse.StatusCode + " LicenseStatus=" + getLicenseResponse.LicenseModel.Status + " StatusDescription=" + getLicenseResponse.LicenseModel.StatusDescription + " Editable=" + getLicenseResponse.LicenseModel.Editable + " Printable=" + getLicenseResponse.LicenseModel.Printable + " Offline=" + getLicenseResponse.LicenseModel.Offline + " ExpireData=" + getLicenseResponse.LicenseModel.ExpiryDate +
                                        "DecryptFileAllow =" + getLicenseResponse.LicenseModel.DecryptFileAllow);
            }

            return getLicenseResponse;
        }

        /// <summary>
        /// Checks run in the order checkCode, pin, contentId, and only the first failing one is
        /// reported. The PIN is sent to the server but left out of the request log line.
        /// </summary>
        public GetLicenseResponse GetLicenseByCheckCodeAndPin(string host, string checkCode, string pin, string contentId, string ownerId)
        {
            Logging.Instance.Info("WebServiceManager_GetLicenseByCheckCodeAndPin RequestParameter: " + "host=" + host + " checkCode=" + checkCode + " contentId=" + contentId + " ownerId=" + ownerId);
            var getLicenseResponse = new GetLicenseResponse();
            
            if (string.IsNullOrWhiteSpace(checkCode))
            {
                getLicenseResponse.ErrorException = new ArgumentException("CheckCodeArgumentException");
            }
            else if (string.IsNullOrWhiteSpace(pin))
            {
                getLicenseResponse.ErrorException = new ArgumentException("beppdf.PIN");
            }
            else if (string.IsNullOrWhiteSpace(contentId))
            {
                getLicenseResponse.ErrorException = new ArgumentException("ContentIdArgumentException");
            }
            else
            {
                var parameterRequest = new Dictionary<string, object>();
                parameterRequest.Add("beppdf.CheckCode", checkCode);
                parameterRequest.Add("beppdf.PIN", pin);
                parameterRequest.Add("beppdf.ContentsID", contentId);
                parameterRequest.Add("beppdf.OS", "win");
                parameterRequest.Add("beppdf.OwnerID", ownerId);
                parameterRequest.Add("beppdf.LibraryID", "YOUR_LIBRARY_ID");
                parameterRequest.Add("beppdf.ResponseType", "XML");

                IRestResponse<GetLicensePPDF> response = null;

                // This is the same lock as in GetLicenseByUserId, so lookups by user id and by
                // check code never run at the same time.
                lock (_lockAPICall)
                {
                    Logging.Instance.Warn("Call Bookend GetLicensePPDF API - WebServiceManager_GetLicenseByCheckCodeAndPin");
                    response = this.PostRequest<GetLicensePPDF>(host,
                                                                "GetLicensePPDF",
                                                                parameterRequest);

                }

                // The fields are mapped the same way as in GetLicenseByUserId: exception, HTTP
                // status and deserialized model are copied from the REST response.
                getLicenseResponse.ErrorException = response.ErrorException;
                getLicenseResponse.StatusCode = response.StatusCode;
                getLicenseResponse.LicenseModel = response.Data;

                if (getLicenseResponse.LicenseModel != null)
                    Logging.Instance.Info("WebServiceManager_GetLicenseByCheckCodeAndPin ResponseParameter: " +
                                      "StatusCode=" + getLicenseResponse.StatusCode + " LicenseStatus=" + getLicenseResponse.LicenseModel.Status + " StatusDescription=" + getLicenseResponse.LicenseModel.StatusDescription + " Editable=" + getLicenseResponse.LicenseModel.Editable + " Printable=" + getLicenseResponse.LicenseModel.Printable + " Offline=" + getLicenseResponse.LicenseModel.Offline + " ExpireData=" + getLicenseResponse.LicenseModel.ExpiryDate +
                                        "DecryptFileAllow =" + getLicenseResponse.LicenseModel.DecryptFileAllow);
            }

            return getLicenseResponse;
        }

        #region Distribution API

        /// <summary>
        /// Only oldContentsId is checked; userId may be blank and is sent unchanged. The field
        /// names here have no "beppdf." prefix, unlike the license and mail calls.
        /// </summary>
        public CreateRevisionResponse CreateRevisionForNewContent(string host,
                                                                         string oldContentsId, string userId)
        {
            var createRevisionResponse = new CreateRevisionResponse();

            if (!string.IsNullOrWhiteSpace(oldContentsId))
            {
                var parameterRequest = new Dictionary<string, object>();
                parameterRequest.Add("OldContentsID", oldContentsId);
                parameterRequest.Add("UserID", userId);

                IRestResponse<CreateRevisionContent> response =
                    this.PostRequest<CreateRevisionContent>(host,
                                                            "CreateRevisionContent",
                                                            parameterRequest);

                createRevisionResponse.ErrorException = response.ErrorException;
                createRevisionResponse.StatusCode = response.StatusCode;
                createRevisionResponse.RevisionContent = response.Data;
            }
            else
            {
                createRevisionResponse.ErrorException =
                    new ArgumentException("OldContentIdArgumentException");
            }

            return createRevisionResponse;
        }


        /// <summary>
        /// Sends one file under the form field "File". data is not checked here; when it is null or
        /// empty, PostRequestUploadFile skips the file and the request goes out with only
        /// ContentsID.
        /// </summary>
        public UploadRevisionContentResponse UploadRevisionContent(string host,
                                                                 string contentId, string fileName, byte[] data, DocumentType documentType)
        {
            var uploadRevisionContentResponse = new UploadRevisionContentResponse();

            if (string.IsNullOrWhiteSpace(contentId))
            {
                uploadRevisionContentResponse.ErrorException =new ArgumentException("ContentIdArgumentException");
            }
            else if (string.IsNullOrWhiteSpace(fileName))
            {
                uploadRevisionContentResponse.ErrorException=new ArgumentException("FileNameArgumentException");
            }
            else
            {
                var parameterRequest = new Dictionary<string, object>();
                // The two dictionaries are paired by key. The upload helper attaches a file only
                // when the same key has both bytes and a name.
                var dataFilesRequest = new Dictionary<string, byte[]>();
                var nameFilesRequest = new Dictionary<string, string>();

                parameterRequest.Add("ContentsID", contentId);
                nameFilesRequest.Add("File", fileName);
                dataFilesRequest.Add("File", data);

                IRestResponse<UploadRevisionContent> response = this.PostRequestUploadFile<UploadRevisionContent>(documentType,host,
                                                            "UploadRevisionContent",
                                                            parameterRequest,
                                                            dataFilesRequest, nameFilesRequest);

                uploadRevisionContentResponse.ErrorException = response.ErrorException;
                uploadRevisionContentResponse.StatusCode = response.StatusCode;
                uploadRevisionContentResponse.UploadRevisionModel = response.Data;
            }

            return uploadRevisionContentResponse;
        }


        /// <summary>
        /// The request log line reads documentLicense before any check, so a null license throws
        /// NullReferenceException instead of returning an error object. A blank contentId is
        /// reported only after that log line.
        /// </summary>
        public DistributeRevisionContentResponse DistributeRevisionContent(string host,
                                                                         string contentId, DocumentLicense documentLicense, bool isDeleteOldRevision = false)
        {
            Logging.Instance.Info("WebServiceManager_DistributeRevisionContent RequestParameter: " + "host=" + host + " contentId=" + contentId + " isDeleteOldRevision=" + isDeleteOldRevision + " UserID=" + documentLicense.UserID + " Editable=" + documentLicense.Editable + " Printable=" + documentLicense.Printable + " Offline=" + documentLicense.Offline + " Offline=" + documentLicense.Offline + " ExpireData=" + documentLicense.ExpiryDate);
            var distributeRevisionContentResponse = new DistributeRevisionContentResponse();

            if (string.IsNullOrWhiteSpace(contentId))
            {
                distributeRevisionContentResponse.ErrorException =
                    new ArgumentException("ContentIdArgumentException");
            }
            else
            {
                var parameterRequest = new Dictionary<string, object>();
                parameterRequest.Add("ContentsID", contentId);
                parameterRequest.Add("DeleteOldRevision", isDeleteOldRevision);

                // The custom format gives a zero-padded, 24-hour timestamp. Because no format
                // provider is passed, the ':' placeholder takes the current culture's time
                // separator.
                var strExpiryDate = string.Format("{0:yyyy-MM-dd HH:mm:ss}", documentLicense.ExpiryDate);
                parameterRequest.Add("ExpiryDate", strExpiryDate);
                parameterRequest.Add("Offline", documentLicense.Offline);
                parameterRequest.Add("MaxSharedDevice", documentLicense.MaxShareDevice);
                // Printable and Editable are sent as 1 or 0, while Offline and DeleteOldRevision
                // are passed as bool values and go out as their text form. A change to one flag's
                // encoding does not affect the others.
                parameterRequest.Add("Printable", documentLicense.Printable ? 1 : 0);
                parameterRequest.Add("Editable", documentLicense.Editable ? 1 : 0);

                IRestResponse<DistributeRevisionContent> response = this.PostRequest<DistributeRevisionContent>(host,
                                                                "DistributeRevisionContent",
                                                                parameterRequest);

                distributeRevisionContentResponse.ErrorException = response.ErrorException;
                distributeRevisionContentResponse.StatusCode = response.StatusCode;
                distributeRevisionContentResponse.DistributeRevisionContentModel = response.Data;
                // The status and description are logged only when the body was deserialized into a
                // model.
                if (distributeRevisionContentResponse.DistributeRevisionContentModel != null)
                    Logging.Instance.Info("WebServiceManager_DistributeRevisionContent ResponseParameter: " + "Status=" + distributeRevisionContentResponse.DistributeRevisionContentModel.Status + " StatusDescription=" + distributeRevisionContentResponse.DistributeRevisionContentModel.StatusDescription);
            }

            return distributeRevisionContentResponse;
        }

        #endregion
        /// <summary>
        /// Calls the same endpoint twice: Type 2 gives the deserialized model, then
        /// GetLogoContenBinary repeats the call with Type 1 for raw bytes. The second call runs
        /// even if the first failed, and its outcome never changes ErrorException or StatusCode.
        /// ownerID is not checked.
        /// </summary>
        public GetOwnerResourceResponse GetOwnerResource(string host,
                                                                string ownerID)
        {
            var getOwnerResource = new GetOwnerResourceResponse();

            var parameterRequest = new Dictionary<string, object>();
            parameterRequest.Add("OwnerID", ownerID);
            parameterRequest.Add("Type", 2);

            var response =
                this.PostRequest<GetOwnerResource>(host, "GetOwnerResource", parameterRequest);

            getOwnerResource.ErrorException = response.ErrorException;
            getOwnerResource.StatusCode = response.StatusCode;
            getOwnerResource.GetOwnerResourceModel = response.Data;

            // Any failure of the logo download does not appear in ErrorException or StatusCode;
            // only ArrayLogoBinary reflects it.
            getOwnerResource.ArrayLogoBinary = GetLogoContenBinary(host,ownerID);
            
            return getOwnerResource;
        }

        /// <summary>
        /// Skips PostRequest, so the request keeps RestSharp's default method (GET) and default
        /// timeout. DownloadData returns the raw response body as bytes with no deserialization and
        /// no status information.
        /// </summary>
        public byte[] GetLogoContenBinary(string host, string ownerID)
        {
            var client = new RestClient(host);
            var request = new RestRequest("GetOwnerResource");

            request.AddParameter("OwnerID", ownerID);
            request.AddParameter("Type", 1);
            return client.DownloadData(request);
        }

        #endregion

        #region Private Implementation Methods

        /// <summary>
        /// Builds a new RestClient for every call, so no connection settings carry over between
        /// requests. Execute&lt;T&gt; reports transport failures through the returned response
        /// rather than by throwing, and the public methods copy those fields out. The new()
        /// constraint is needed by Execute&lt;T&gt;.
        /// </summary>
        private IRestResponse<T> BaseRequest<T>(string host, RestRequest request) where T : new()
        {
            var client = new RestClient(host);

            IRestResponse<T> response = client.Execute<T>(request);

            return response;
        }

        /// <summary>
        /// The timeout depends on whether any file bytes are present:
        /// Constant.TimeOutForUploadFileService for uploads, Constant.TimeOut otherwise. Every
        /// parameter is added as GetOrPost, which for a POST puts it in the form body.
        /// </summary>
        private IRestResponse<T> PostRequest<T>(string host,
                                                       string url, Dictionary<string, object> parameterRequest, Dictionary<string, byte[]> dataFilesRequest = null, Dictionary<string, string> nameFilesRequest = null) where T : new()
        {
            var request = new RestRequest(url, Method.POST);

            if (dataFilesRequest != null && dataFilesRequest.Count > 0)
                request.Timeout = Constant.TimeOutForUploadFileService;
            else
                request.Timeout = Constant.TimeOut;

            foreach (KeyValuePair<string, object> keyValuePair in parameterRequest)
            {
                // Values are added as objects, and RestSharp turns each one into text when the
                // body is built, which is why bools and ints can be mixed with strings.
                request.AddParameter(keyValuePair.Key, keyValuePair.Value, ParameterType.GetOrPost);
            }

            // append file streams
            if (dataFilesRequest != null && dataFilesRequest.Count > 0 && nameFilesRequest != null &&
                nameFilesRequest.Count > 0)
            {
                foreach (KeyValuePair<string, byte[]> fileData in dataFilesRequest)
                {
                    if (fileData.Value != null && fileData.Value.Length > 0 && nameFilesRequest.ContainsKey(fileData.Key))
                    {
                        // GetFileName removes any directory part, so "C:\docs\report.docx" is sent
                        // as "report.docx" and local paths never reach the server.
                        var nameFile = Path.GetFileName(nameFilesRequest[fileData.Key]);

                        request.AddFile(fileData.Key, fileData.Value, nameFile);
                    }
                }
            }
            return BaseRequest<T>(host, request);
        }

        /// <summary>
        /// Works like PostRequest except that each attached file also gets a content type derived
        /// from documentType.
        /// </summary>
        private IRestResponse<T> PostRequestUploadFile<T>(DocumentType documentType, string host,
                                                      string url, Dictionary<string, object> parameterRequest, Dictionary<string, byte[]> dataFilesRequest = null, Dictionary<string, string> nameFilesRequest = null) where T : new()
        {
            var request = new RestRequest(url, Method.POST);

            if (dataFilesRequest != null && dataFilesRequest.Count > 0)
                request.Timeout = Constant.TimeOutForUploadFileService;
            else
                request.Timeout = Constant.TimeOut;

            foreach (KeyValuePair<string, object> keyValuePair in parameterRequest)
            {
                request.AddParameter(keyValuePair.Key, keyValuePair.Value, ParameterType.GetOrPost);
            }

            // append file streams
            if (dataFilesRequest != null && dataFilesRequest.Count > 0 && nameFilesRequest != null &&
                nameFilesRequest.Count > 0)
            {
                // Word, Excel and PowerPoint map to their OOXML MIME types. Any other document
                // type leaves this empty string, which is still passed to AddFile as the content
                // type.
                var fileContentType = "";

                if (documentType == DocumentType.Word)
                    fileContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

                if (documentType == DocumentType.Excel)
                    fileContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                if (documentType == DocumentType.PowerPoint)
                    fileContentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";


                // The same key, byte and name checks as in PostRequest decide which files are
                // attached.
                foreach (KeyValuePair<string, byte[]> fileData in dataFilesRequest)
                {
                    if (fileData.Value != null && fileData.Value.Length > 0 && nameFilesRequest.ContainsKey(fileData.Key))
                    {
                        var nameFile = Path.GetFileName(nameFilesRequest[fileData.Key]);

                        request.AddFile(fileData.Key, fileData.Value, nameFile, fileContentType);
                    }
                }
            }
            return BaseRequest<T>(host, request);
        }

        /// <summary>
        /// Sends a POST with no parameters and the standard timeout. It is used only for the black
        /// list call.
        /// </summary>
        private IRestResponse<T> SimplePostRequest<T>(string host, string url) where T : new()
        {
            var request = new RestRequest(url, Method.POST);
            request.Timeout = Constant.TimeOut;
            return BaseRequest<T>(host, request);
        }
        #endregion


        #region Black list

        /// <summary>
        /// Uses a fixed base address rather than a host argument. Any exception is logged and
        /// swallowed, and the returned object stays as it was built, so that case cannot be told
        /// apart from an empty result by ErrorException alone.
        /// </summary>
        public BlackListResponse GetBlackList()
        {
            var getBlackList = new BlackListResponse();

            try
            {
                var baseURL = "https://activation.example/BookEnd/";

                var response = this.SimplePostRequest<BlackList>(baseURL, "office/api/v1.0/GetBlackList");

                // The fields are copied only when a response object exists; otherwise the default
                // values are kept.
                if (response != null)
                {
                    getBlackList.ErrorException = response.ErrorException;
                    getBlackList.StatusCode = response.StatusCode;
                    getBlackList.BlackListData = response.Data;
                }
            }
            catch (Exception ex)
            {
                 Logging.Instance.Error(ex);
            }

            return getBlackList;
        }

        #endregion
    }
}
