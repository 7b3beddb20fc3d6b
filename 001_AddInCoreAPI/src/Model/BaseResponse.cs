/*
 * Common envelope for service replies: the HTTP status and any exception raised.
 */
using System;
using System.Net;

namespace AddInCoreAPI.Model
{
    public class BaseResponse
    {
        public Exception ErrorException { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}
