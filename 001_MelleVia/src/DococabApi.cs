/*
 * Lists the files held in a remote trash box through an HTTP API and downloads single files from
 * it into a local folder. Both public operations build a GET request, attach a client certificate
 * when the account calls for one, add a Date header and a content-hash header, and then sign the
 * request. CreateStringToSign joins the method, path, sorted query, content type, date, hash and
 * other x-docapi- headers, and an HMAC-SHA256 of that string goes into the Authorization header.
 * One HttpClient and its handler serve every call on an instance, so proxy settings and added
 * certificates persist between calls. When the server answers CertificateRequired with a new base
 * URI, both loops retarget the request and the Account itself, then retry. Errors and exceptions
 * come back inside the returned result object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelleVia
{
    internal class DococabApi
    {
        /// <summary>
        /// Shared by every request of this instance; it carries the proxy chosen in the constructor
        /// and the client certificates that AddCertificate adds.
        /// </summary>
        private readonly WebRequestHandler webRequestHandler;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Page size sent as maxItems; GetTrashFilesAsync keeps requesting further pages while the
        /// server reports hasNext.
        /// </summary>
        private const int TRASH_MAX_ITEMS = 5000;
        /// <summary>
        /// isOtgCollaborate only selects which proxy settings Config.GetProxy returns. An explicit
        /// proxy is used when ProxyUserMode equals 2 and an address is configured; otherwise the
        /// system proxy applies.
        /// </summary>
        public DococabApi(bool isOtgCollaborate)
        {
            webRequestHandler = new WebRequestHandler();
            if (Config.ProxyUserMode == 2 && !string.IsNullOrEmpty(Config.ProxyAddress))
            {
                string proxAddress;
                string proxyPort;
                string proxyUser;
                string proxyPassword;
                Config.GetProxy(isOtgCollaborate, out proxAddress , out proxyPort , out proxyUser , out proxyPassword);
                // The port is used only if it parses as an integer, e.g. "8080" gives
                // WebProxy(host, 8080); an empty or non-numeric port falls back to the address
                // alone.
                if (!string.IsNullOrEmpty(proxyPort) && int.TryParse(proxyPort , out int proxyPortNum)) {
                    webRequestHandler.Proxy = new WebProxy(proxAddress, proxyPortNum);
                }
                else
                {
                    webRequestHandler.Proxy = new WebProxy(proxAddress);
                }
                // Credentials are attached only when a user name is set; the password may then be
                // empty.
                if (!string.IsNullOrEmpty(proxyUser))
                {
                    webRequestHandler.Proxy.Credentials = new NetworkCredential(proxyUser, proxyPassword);
                }
            }
            else
            {
                webRequestHandler.Proxy = WebRequest.GetSystemWebProxy( );
            }

            httpClient = new HttpClient(webRequestHandler);
            // Ten minutes per request, which leaves room for long trash listings and large
            // downloads.
            httpClient.Timeout = new TimeSpan(0, 10, 0);

        }
        /// <summary>
        /// Decrypts the stored certificate file (Base64 after decryption) and its password, and
        /// loads them with the private key in the machine key set. It acts only when IsSecure is
        /// above zero and both encrypted fields are present, and it returns whether a certificate
        /// was handled.
        /// </summary>
        private bool AddCertificate(Account account)
        {
            bool result = false;
            if (account.IsSecure > 0 && !string.IsNullOrEmpty(account.CertificationPassword) && !string.IsNullOrEmpty(account.CertificationFile))
            {
                var password = Utils.DecryptRijndael(account.CertificationPassword);
                var certification = new System.Security.Cryptography.X509Certificates
                    .X509Certificate2(Convert.FromBase64String(Utils.DecryptRijndael(account.CertificationFile)), password, X509KeyStorageFlags.MachineKeySet);
                // Callers invoke this on every loop pass, so the check stops the same certificate
                // from piling up in the shared handler.
                if (!webRequestHandler.ClientCertificates.Contains(certification))
                {
                    webRequestHandler.ClientCertificates.Add(certification);
                }
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Pages through the trash listing and gathers every entry, counting items and summing
        /// sizes across pages. On a non-OK answer it may follow a certificate redirect or drop
        /// adminView and retry. Otherwise it stops, leaving the error fields and any pages already
        /// gathered in the result.
        /// </summary>
        public async Task<TrashFilesResult> GetTrashFilesAsync(Account account, CancellationToken cancellationToken)
        {

            TrashFilesResult result = new TrashFilesResult(); ;
            result.TotalCount = 0;
            result.TotalSize = 0;
            result.TrashFiles = new List<TrashFile>();
            try
            {
                // The first page carries no marker; sorting by pathName keeps page order stable
                // for the marker-based continuation.
                string requestBaseUri = "usr/cab/trashbox/files?adminView=true&sortKey=pathName&maxItems=" + TRASH_MAX_ITEMS;
                string requestUri = account.UserAPIUrl + requestBaseUri;

                while (true)
                {
                    // Called on each pass so that, after a redirect raises IsSecure, the next
                    // request carries the certificate.
                    AddCertificate(account);
                    var httpRequestMessage = new HttpRequestMessage();
                    httpRequestMessage.Method = HttpMethod.Get;
                    httpRequestMessage.Headers.Add("User-Agent", CreatetUserAgent() );
                    httpRequestMessage.RequestUri = new Uri(requestUri);
                    // Date must be set before signing because CreateStringToSign reads it back.
                    // Authorization is added last and is not part of the signed string.
                    httpRequestMessage.Headers.Date = DateTime.Now;
                    // A GET has no body, so the header holds the hash of empty content.
                    httpRequestMessage.Headers.Add("x-docapi-content-sha256", this.CreateXDocApiContentSha256(""));
                    if (account.IsOtgCollaborate)
                    {
                        // Collaboration accounts put user id, SP entity id and account id in the
                        // header and sign with OtgToken as the key; other accounts sign with their
                        // password.
                        httpRequestMessage.Headers.Add("Authorization", string.Format("OTGDOCAPI {0}:{1}:{2}:{3}", account.OtgUserId, account.OtgSpEntityId, account.ID, CreateSignature(account.OtgToken, httpRequestMessage)));
                    }
                    else
                    {
                        httpRequestMessage.Headers.Add("Authorization", string.Format("DOCAPI {0}:{1}", account.ID, CreateSignature(account, httpRequestMessage)));
                    }

                    var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage);
                    // Overwritten on every pass, so the result reflects the last response
                    // received.
                    result.HttpStatusCode = httpResponseMessage.StatusCode;
                    result.HttpReasonPhrase = httpResponseMessage.ReasonPhrase;

                    if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        string httpResponseBody = await httpResponseMessage.Content.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(httpResponseBody))
                        {
                            var jsonObject = JObject.Parse(httpResponseBody);
                            // Totals accumulate across pages, e.g. two pages of 5000 and 120 items
                            // give TotalCount 5120.
                            List<TrashFile> trashFiles = JsonConvert.DeserializeObject<List<TrashFile>>(jsonObject["objectList"].ToString());
                            result.TotalCount += trashFiles.Count;
                            for (int i = 0; i < trashFiles.Count; i++)
                            {
                                result.TotalSize += trashFiles[i].size;
                            }
                            result.TrashFiles.AddRange(trashFiles);
                            // Json.NET renders a boolean token as "True", so the text is
                            // lowercased before comparing.
                            if (jsonObject["hasNext"] != null && jsonObject["hasNext"].ToString().ToLower() == "true")
                            {
                                TrashFile lastTrashFile = trashFiles[trashFiles.Count - 1];
                                // The next page starts after the last item, keyed by objectId plus
                                // modifyTime written with the local offset and URL-escaped,
                                // e.g. 2020-01-02T03:04:05.678+09:00.
                                var markers = string.Format("&marker={0}&markerModifyTime={1}" , lastTrashFile.objectId , Uri.EscapeDataString( lastTrashFile.modifyTime.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz")));
                                // Rebuilt from the base query rather than appended, so each page
                                // carries only the latest marker pair.
                                requestUri = account.UserAPIUrl + requestBaseUri + markers;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else
                        {
                            // An empty 200 body ends paging and keeps the items gathered so far.
                            Log.WriteDebug("空の応答が返されました。");
                            break;
                        }
                    }
                    else
                    {
                        string httpResponseBody = await httpResponseMessage.Content.ReadAsStringAsync();
                        // An error without a body leaves only the HTTP status and reason in the
                        // result.
                        if (string.IsNullOrEmpty(httpResponseBody))
                        {
                            break;
                        }
                        var jsonObject = JObject.Parse(httpResponseBody);
                        // A body without a "common" object is not an API error document; it is
                        // logged and the loop stops.
                        if (jsonObject["common"] == null)
                        {
                            Log.WriteDebug(string.Format("ResponceBody={0}", httpResponseBody));
                            break;
                        }

                        result.ApiErrorCategory = jsonObject["common"]["category"] == null ? "" : jsonObject["common"]["category"].ToString();
                        result.ApiErrorReason = jsonObject["common"]["reason"] == null ? "" : jsonObject["common"]["reason"].ToString();
                        result.ApiErrorResource = jsonObject["common"]["resource"] == null ? "" : jsonObject["common"]["resource"].ToString();
                        result.ApiErrorRequestId = jsonObject["common"]["requestId"] == null ? "" : jsonObject["common"]["requestId"].ToString();

                        // The server names another base URI that requires a client certificate;
                        // the request is retried there.
                        if (result.ApiErrorReason == ErrorReason.CertificateRequired.ToString())
                        {
                            string redirectUri = jsonObject["info"]["uri"] == null ? "" : jsonObject["info"]["uri"].ToString();
                            if (string.IsNullOrEmpty(redirectUri))
                            {
                                break;
                            }
                            if (!redirectUri.EndsWith("/"))
                            {
                                redirectUri += "/";
                            }
                            // Redirecting to the current URL would loop forever, so it ends the
                            // attempt instead.
                            if (redirectUri == account.UserAPIUrl)
                            {
                                break;
                            }
                            // Replacing only the base keeps the query and any page marker. The
                            // Account is changed too, so the caller and later calls use the new
                            // URL.
                            requestUri = requestUri.Replace(account.UserAPIUrl, redirectUri);
                            account.UserAPIUrl = redirectUri;
                            // Raising IsSecure lets AddCertificate attach the account's
                            // certificate on the next pass.
                            if (account.IsSecure == 0)
                            {
                                account.IsSecure = 1;
                            }
                            continue;
                        }
                        else if (result.ApiErrorReason == ErrorReason.UserOperationProhibited.ToString() && requestUri.Contains("adminView"))
                        {
                            requestUri = requestUri.Replace("adminView=true&", "");
                            continue;
                        }
                        break;
                    }
                }
            }
            catch( Exception ex)
            {
                // Parse failures and network errors land here; TrashFiles keeps whatever pages had
                // already been added.
                result.IsExceptionError = true;
                result.Exception = ex;
            }
            return result;
        }

        /// <summary>
        /// Downloads one trash item to copyPath, recreating its keyName folders and choosing a free
        /// file name. It reports percent progress and honours a pause flag and cancellation. On
        /// cancellation the partial file is deleted and the cancellation exception is stored in the
        /// result. It follows certificate redirects as the listing does.
        /// </summary>
        public async Task<DococabApiResult> DownloadTrashFileAsync(Account account, TrashFile trashFile , string copyPath, IProgress<int> progress, CancellationToken cancellationToken)
        {
            DococabApiResult result = new DococabApiResult();
            try
            {
                string requestBaseUri = string.Format("usr/cab/trashbox/files/{0}/download", trashFile.objectId);
                string requestUri = account.UserAPIUrl + requestBaseUri;

                while (true)
                {
                    AddCertificate(account);
                    var httpRequestMessage = new HttpRequestMessage();
                    httpRequestMessage.Method = HttpMethod.Get;
                    httpRequestMessage.Headers.Add("User-Agent", CreatetUserAgent());
                    httpRequestMessage.RequestUri = new Uri(requestUri);
                    httpRequestMessage.Headers.Date = DateTime.Now;
                    httpRequestMessage.Headers.Add("x-docapi-content-sha256", this.CreateXDocApiContentSha256(""));
                    if (account.IsOtgCollaborate)
                    {
                        httpRequestMessage.Headers.Add("Authorization", string.Format("OTGDOCAPI {0}:{1}:{2}:{3}", account.OtgUserId, account.OtgSpEntityId, account.ID, CreateSignature(account.OtgToken, httpRequestMessage)));
                    }
                    else
                    {
                        httpRequestMessage.Headers.Add("Authorization", string.Format("DOCAPI {0}:{1}", account.ID, CreateSignature(account, httpRequestMessage)));
                    }
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed to
                    // disk instead of being buffered in memory.
                    var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage , HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    result.HttpStatusCode = httpResponseMessage.StatusCode;
                    result.HttpReasonPhrase = httpResponseMessage.ReasonPhrase;
                    // Cleared each pass so a CertificateRequired reason from an earlier pass
                    // cannot trigger another redirect when the next error body lacks "common".
                    result.ApiErrorReason = "";

                    if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
                    {
                        // The key becomes a relative Windows path. Leading separators are trimmed
                        // so Path.Combine does not treat it as rooted, e.g. "/docs/a.txt" under
                        // C:\out gives C:\out\docs\a.txt.
                        string downloadFileFullPath = Path.Combine( copyPath , trashFile.keyName.Replace("/" , "\\").TrimStart('\\'));
                        // The IOException is caught below and reported through IsExceptionError;
                        // nothing is written.
                        if (!IsInsideFolder(copyPath, downloadFileFullPath))
                        {
                            throw new IOException(string.Format("Invalid file name: {0}", trashFile.keyName));
                        }
                        var dir = Path.GetDirectoryName(downloadFileFullPath);
                        Directory.CreateDirectory(dir);
                        var withoutEx = Path.GetFileNameWithoutExtension(downloadFileFullPath);
                        var ex = Path.GetExtension(downloadFileFullPath);
                        var counter = 1;
                        // Existing files are never overwritten: a.txt becomes a(1).txt, then
                        // a(2).txt, and so on.
                        while (File.Exists(downloadFileFullPath))
                        {
                            downloadFileFullPath = Path.Combine(dir, withoutEx + "(" + counter + ")" + ex);
                            ++counter;
                        }

                        bool isCanceled = false;
                        // Content-Length is the divisor for progress reporting.
                        var total = httpResponseMessage.Content.Headers.ContentLength.Value;
                        using (var stream = await httpResponseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            int bufferSize = 4096;
                            long totalRead = 0;
                            byte[] readBuffer = new byte[bufferSize];
                            bool isMoreToRead = true;
                            using (FileStream fileStream = new FileStream(downloadFileFullPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true))
                            {
                                do
                                {
                                    // While the form's flag is set the download pauses. Each wait
                                    // ends after a second or as soon as cancellation is signalled,
                                    // and the flag is then rechecked.
                                    while (FormTrashCopy.isCancelChecking)
                                    {
                                        cancellationToken.WaitHandle.WaitOne(1000);
                                    }
                                    // continue jumps to the loop condition, which is now false, so
                                    // the loop ends before another read.
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        isMoreToRead = false;
                                        isCanceled = true;
                                        continue;
                                    }
                                    var readCount = await stream.ReadAsync(readBuffer, 0, bufferSize, cancellationToken);
                                    if (readCount == 0)
                                    {
                                        isMoreToRead = false;
                                        continue;
                                    }
                                    // Only the readCount bytes filled by this read are written.
                                    var write = new byte[readCount];
                                    readBuffer.ToList().CopyTo(0, write, 0, readCount);
                                    await fileStream.WriteAsync(write, 0, readCount, cancellationToken).ConfigureAwait(false);
                                    totalRead += readCount;
                                    // E.g. 2048 of 8192 bytes reports 25.
                                    progress.Report((int)((totalRead * 100) / total));
                                } while (isMoreToRead);
                            }
                        }
                        if (isCanceled)
                        {
                            // The partial file is removed, and the throw is caught below, so the
                            // result carries an OperationCanceledException.
                            if (File.Exists(downloadFileFullPath))
                            {
                                File.Delete(downloadFileFullPath);
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        else
                        {
                            if (File.Exists(downloadFileFullPath))
                            {
                                // The local copy gets the item's contents modification time rather
                                // than the download time.
                                File.SetLastWriteTime(downloadFileFullPath, trashFile.contentsModifyTime);
                            }
                        }
                        break;
                    }
                    else
                    {
                        string httpResponseBody = await httpResponseMessage.Content.ReadAsStringAsync();
                        if (string.IsNullOrEmpty(httpResponseBody))
                        {
                            break;
                        }
                        var jsonObject = JObject.Parse(httpResponseBody);
                        // Without a "common" object the reason stays empty, so the next check ends
                        // the loop.
                        if (jsonObject["common"] != null)
                        {
                            result.ApiErrorCategory = jsonObject["common"]["category"] == null ? "" : jsonObject["common"]["category"].ToString();
                            result.ApiErrorReason = jsonObject["common"]["reason"] == null ? "" : jsonObject["common"]["reason"].ToString();
                            result.ApiErrorResource = jsonObject["common"]["resource"] == null ? "" : jsonObject["common"]["resource"].ToString();
                            result.ApiErrorRequestId = jsonObject["common"]["requestId"] == null ? "" : jsonObject["common"]["requestId"].ToString();
                        }
                        if (result.ApiErrorReason != ErrorReason.CertificateRequired.ToString())
                        {
                            break;
                        }
                        string redirectUri = jsonObject["info"]["uri"] == null ? "" : jsonObject["info"]["uri"].ToString();
                        if (string.IsNullOrEmpty(redirectUri))
                        {
                            break;
                        }
                        if (!redirectUri.EndsWith("/"))
                        {
                            redirectUri += "/";
                        }
                        if (redirectUri == account.UserAPIUrl)
                        {
                            break;
                        }
                        requestUri = requestUri.Replace(account.UserAPIUrl, redirectUri);
                        account.UserAPIUrl = redirectUri;
                        if (account.IsSecure == 0)
                        {
                            account.IsSecure = 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.IsExceptionError = true;
                result.Exception = ex;
            }
            return result;
        }
        /// <summary>
        /// Signs with the account password, UTF-8 encoded, as the HMAC-SHA256 key; the 32-byte MAC
        /// is returned as a 44-character Base64 string.
        /// </summary>
        private string CreateSignature(Account account, HttpRequestMessage httpRequestMessage)
        {
            var secretKey = account.Password;
            var stringToSign = CreateStringToSign(httpRequestMessage);
            var encoding = new UTF8Encoding();

            var hmac = new HMACSHA256(encoding.GetBytes(secretKey));
            var hmacStream = hmac.ComputeHash(encoding.GetBytes(stringToSign));
            var result = Convert.ToBase64String(hmacStream, Base64FormattingOptions.None);

            return result;
        }
        private string CreateSecretAccessKey(Account account)
        {
            var encoding = new UTF8Encoding();
            byte[] passwordByte = encoding.GetBytes(account.Password);

            //パスワードをsha1でハッシュ化して16進数文字列に変換
            var sha1 = new SHA1CryptoServiceProvider();
            var sha1digest = BitConverter.ToString(sha1.ComputeHash(passwordByte)).Replace("-", "").ToLower();

            byte[] userIdByte = encoding.GetBytes(account.ID + sha1digest);

            //ユーザIDとハッシュ化したパスワードを連結した文字列をsha256でハッシュ化し、Base64文字列に変換
            var sha256 = new SHA256Managed();
            var sha256digest = Convert.ToBase64String(sha256.ComputeHash(userIdByte));
            if (sha256digest.Length > 40)
            {
                sha256digest = sha256digest.Substring(0, 40);
            }

            return sha256digest;
        }
        /// <summary>
        /// Builds newline-separated lines: method, path, sorted query, content type (an empty line
        /// when there is no content), Date, content hash, then the other x-docapi- headers. E.g. a
        /// listing request starts
        /// "GET\n/.../usr/cab/trashbox/files\nadminView=true&amp;maxItems=5000&amp;sortKey=pathName\n\n".
        /// </summary>
        private string CreateStringToSign(HttpRequestMessage httpRequestMessage)
        {
            var stringToSign = string.Empty;
            stringToSign += httpRequestMessage.Method.ToString() + "\n" ;
            stringToSign += httpRequestMessage.RequestUri.AbsolutePath + "\n";
            stringToSign += GetNormarizedQuery(httpRequestMessage.RequestUri.Query) + "\n";
            if (httpRequestMessage.Content != null && httpRequestMessage.Content.Headers != null && httpRequestMessage.Content.Headers.Contains("Content-Type"))
            {
                stringToSign += httpRequestMessage.Content.Headers.GetValues("Content-Type").First() + "\n";
            }
            else
            {
                stringToSign += "\n";
            }
            // Reads the Date header back in the text form HttpClient gives it, so the signed text
            // matches what is sent.
            stringToSign += httpRequestMessage.Headers.GetValues("Date").First() + "\n";
            stringToSign += httpRequestMessage.Headers.GetValues("x-docapi-content-sha256").First() + "\n";
            stringToSign += GetNormalizeDordetiaHeader(httpRequestMessage);

            return stringToSign;
        }

        /// <summary>
        /// Sorts the raw name=value pairs ordinally and rejoins them with "&amp;". E.g.
        /// "?maxItems=5000&amp;adminView=true" becomes "adminView=true&amp;maxItems=5000"; "" or
        /// "?" returns "".
        /// </summary>
        private string GetNormarizedQuery(string query)
        {
            string normarizedQuery = "";
            if (string.IsNullOrEmpty(query.TrimStart('?')))
            {
                return ( normarizedQuery);
            }
            var pairs = query.TrimStart('?').Split('&');
            Array.Sort(pairs, StringComparer.Ordinal);
            foreach (var pair in pairs)
            {
                if (normarizedQuery != "")
                {
                    normarizedQuery += "&";
                }
                normarizedQuery += pair;
            }
            return normarizedQuery;
        }
        /// <summary>
        /// Collects the x-docapi- headers other than the content hash, lowercased and sorted by
        /// name, as "name:value1, value2" lines. For the requests built in this class the content
        /// hash is the only such header, so this part is empty.
        /// </summary>
        private string GetNormalizeDordetiaHeader(HttpRequestMessage httpRequestMessage)
        {
            string result = string.Empty;
            SortedDictionary<string, List<string>> docapiHeaders = new SortedDictionary<string, List<string>>();
            foreach (var name in httpRequestMessage.Headers.ToDictionary(o => o.Key, o => o.Value).Keys)
            {
                var lowerName = name.ToLower();
                if (lowerName.StartsWith("x-docapi-") && lowerName != "x-docapi-content-sha256".ToLower())
                {
                    if (!docapiHeaders.ContainsKey(lowerName))
                    {
                        docapiHeaders.Add(lowerName, httpRequestMessage.Headers.GetValues(name).ToList());
                    }
                }
            }
            foreach (var name in docapiHeaders.Keys)
            {
                result += name + ":";
                foreach (var value in docapiHeaders[name])
                {
                    result += value + ", ";
                }
                // Strips the trailing ", " left after the last value of this header.
                if (result.EndsWith(", "))
                {
                    result = result.TrimEnd(' ');
                    result = result.TrimEnd(',');
                }
                result += "\n";
            }
            return result;
        }
        /// <summary>
        /// Resolves both paths to absolute form and checks the prefix case-insensitively. The
        /// appended separator keeps a sibling such as C:\outx from matching root C:\out, and "..\"
        /// segments are resolved before comparing.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Lowercase hexadecimal SHA-256 of the UTF-8 content, always 64 characters; the callers
        /// here pass "".
        /// </summary>
        private string CreateXDocApiContentSha256(string content = "")
        {
            SHA256Managed sha256 = new SHA256Managed();
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", string.Empty).ToLower();
        }

        private string CreatetUserAgent()
        {
            string applicationVersion = Application.ProductVersion;
            string appTypeVersion = "1.0";
            var versions = applicationVersion.Split('.');
            if (versions.Length >= 2)
            {
                appTypeVersion = $"{versions[0]}.{versions[1]}";
            }
            var formatArgs = new string[] {
                appTypeVersion,
                Environment.OSVersion.Version.Major.ToString(),
                Environment.OSVersion.Version.Minor.ToString(),
                Config.InstallId.Replace("-", ""),
                applicationVersion
            };
            return string.Format("MelleVia/{0} (Windows; Windows NT {1}.{2}) SN/{3} V/{4}", formatArgs);
        }

        /// <summary>
        /// Same signing as the Account overload, but with a given key string; collaboration
        /// requests pass OtgToken here.
        /// </summary>
        public string CreateSignature(string secretAccessKey, HttpRequestMessage httpRequestMessage)
        {
            var stringToSign = CreateStringToSign(httpRequestMessage);
            var encoding = new UTF8Encoding();

            var hmac = new HMACSHA256(encoding.GetBytes(secretAccessKey));
            var hmacStream = hmac.ComputeHash(encoding.GetBytes(stringToSign));
            var result = Convert.ToBase64String(hmacStream, Base64FormattingOptions.None);

            return result;
        }

    }
}
