/*
 * Holds the state each request shares: the HttpWebRequest being built, its body and the resulting
 * response. It also provides helpers for the user agent, server certificate checking and client
 * certificate setup. Constructing any RequestBase installs the certificate callback process-wide,
 * replacing whatever ServicePointManager held. SetUserAgent and ContentLength act on request, so
 * request must be assigned first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Dordetia.Common;

namespace RensaRex
{
	/// <summary>
	/// DordetiaServer(API1.0)へのリクエストの表現を管理する逐次リクエストクラス
	/// </summary>
	public class RequestBase
	{
		private const int AUTH_RETRY_INTERVAL = 1000; // クライアント証明失敗時のリトライ間隔

		/// <summary>
		/// 通信エラーを取得します。
		/// エラーが発生しなかった場合はNULLを返却します。
		/// </summary>
		public Exception ExceptionConnected { get; set; }

		public string Uri;
		public string Query;
		protected string Guid;

		public long ContentLength
		{
			get
			{
				return request.ContentLength;
			}
			set
			{
				request.ContentLength = value;
			}
		}

		protected HttpWebRequest request;

		protected ResponseBase response;

		protected System.IO.Stream contentStream;

		/// <summary>
		/// クライアント証明の問い合わせを行います。
		/// </summary>
        protected void QueryCertification(Account account, string uri = null)
        {
            try
            {
				if (String.IsNullOrEmpty(uri))
				{
                    DordetiaURLBase.Instance.SetDordetiaUrlBase(Guid, uri);
				}

                if (account != null)
                {
                {
		                // If either the certificate password or the certificate file is empty, a
		                // background task shows the certificate download dialog for this account.
		                // The method returns without waiting for that task.
		                if (String.IsNullOrEmpty(account.CertificationPassword) || String.IsNullOrEmpty(account.CertificationFile))
                        {
		                    // クライアント証明書を取得する
                            Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                	// The form field stops a second dialog from opening while one
                                	// is shown. ShowDialog blocks this task until the dialog
                                	// closes, and resetting the field to null lets a later call
                                	// open it again.
                                	if (Static.Instance.MainForm.DLCertificateForm == null)
		                    		{
        	    	   					Static.Instance.MainForm.DLCertificateForm = new FormDLCertificate(account.ID);
										Static.Instance.MainForm.DLCertificateForm.ShowDialog();
										Static.Instance.MainForm.DLCertificateForm = null;
									}
                                }
                                catch (System.Exception ex)
                                {
                                    // Exceptions inside the task are only logged, since nothing
                                    // waits on the task.
                                    Log.WriteException(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                                }
                            });
                        }
		            }
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

		/// <summary>
		/// 指定されたリクエストボディを返します。
		/// </summary>
		protected string Content = "";

		public RequestBase()
		{
			// ServerCertificateValidationCallback is a static setting, so this assignment affects
			// every HTTPS connection in the process, not only this request.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(OnRemoteCertificateValidationCallback);
		}

		protected void SetUserAgent()
		{
			string sysVer = Config.SystemVersion;

			string sysVerMajor = "1.0";
			string[] sysVerSplit = sysVer.Split('.');

			if (sysVerSplit.Length >= 2)
			{
				sysVerMajor = sysVerSplit[0] + "." + sysVerSplit[1];
			}

			request.UserAgent = String.Format("Dordetia/{0} (Windows; Windows NT {1}.{2}) SN/{3} V/{4} OS/({5})",
				new object[]
				{
					sysVerMajor,
					Environment.OSVersion.Version.Major.ToString(),
					Environment.OSVersion.Version.Minor.ToString(),
					Config.InstallId.Replace("-", ""),
					sysVer,
					Utils.CreateOSInfo()
				});
		}

		// サーバー証明書のチェック関数
		private static bool OnRemoteCertificateValidationCallback(
			Object sender,
			X509Certificate certificate,
			X509Chain chain,
			System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			// 検証エラーのないサーバー証明書のみ成功させる
			return (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
		}
	}
}
