/*
 * Carries the outcome of the trash API calls: the HTTP status of the last response, API error
 * fields parsed from the "common" object of an error body, and any exception caught.
 * TrashFilesResult adds the listing totals, and TrashFile mirrors one entry of the "objectList"
 * array.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace MelleVia
{
    public class DococabApiResult
    {
        public bool IsExceptionError { get; set; }
        public Exception Exception { get; set; }
        public HttpStatusCode HttpStatusCode { get; set; }
        public string HttpReasonPhrase { get; set; }
        public string ApiErrorCategory { get; set; }
        public string ApiErrorReason { get; set; }
        public string ApiErrorResource { get; set; }
        public string ApiErrorRequestId { get; set; }
    }
    /// <summary>
    /// TotalCount and TotalSize sum over every page fetched, and TrashFiles holds the entries in
    /// page order.
    /// </summary>
    public class TrashFilesResult : DococabApiResult
    {
        public long TotalCount { get; set; }
        public long TotalSize { get; set; }
        public List<TrashFile> TrashFiles { get; set; }
    }


    /// <summary>
    /// objectId and modifyTime form the paging marker, keyName gives the relative download path,
    /// contentsModifyTime becomes the saved file's write time, and size feeds TotalSize.
    /// </summary>
    public class TrashFile
    {
        public long objectId { get; set; }
        public string keyName { get; set; }
        public string name { get; set; }
        public string objectType { get; set; }
        public string contentType{ get; set; }
        public string createUserName { get; set; }
        public DateTime createTime { get; set; }
        public string modifyUserName { get; set; }
        public DateTime modifyTime { get; set; }
        public string accessRight { get; set; }
        public string lockStatus { get; set; }
        public long lockOwnerId { get; set; }
        public string lockOwnerName { get; set; }
        public DateTime contentsModifyTime { get; set; }
        public bool deleted { get; set; }
        public string hash { get; set; }
        public long size { get; set; }
        public int currentVersionNum{ get; set; }
        public long fileId { get; set; }
        public long availableSize { get; set; }
    }

}
