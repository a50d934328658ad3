using System;

namespace DordetiaCommon
{
	/** 
	 * <summary>処理区分の定数リストです。</summary>
	 **/
	public enum ProcessCode
	{
		/// <summary>未設定</summary>
		None,

		/// <summary>enum処理</summary>
		Enum,

		/// <summary>refresh処理</summary>
		Refresh,

		/// <summary>info処理</summary>
		Info,

		/// <summary>download処理</summary>
		Download,

		/// <summary>copy処理</summary>
		Copy,

		/// <summary>change処理</summary>
		Change,

		/// <summary>重要通知発信処理</summary>
		Notify,

		/// <summary>DirectDownload処理</summary>
		DirectDownload,

		/// <summary>CheckLock処理</summary>
		CheckLock,

		/// <summary>CheckServerLock処理</summary>
		CheckServerLock,

		/// <summary>Unlock処理</summary>
		Unlock,

		/// <summary>QueryObjectVersion処理</summary>
		QueryObjectVersion,

		/// <summary>QueryObjectTrash処理</summary>
		QueryObjectTrash,
		
		/// <summary>QueryLogOut処理</summary>
		QueryLogOut,

		/// <summary>QueryLogIn処理</summary>
		QueryLogIn,

		/// <summary>CheckLogInStatus処理</summary>
		CheckLogInStatus,

		/// <summary>QueryObjectSearch処理</summary>
		QueryObjectSearch,

		/// <summary>COM用Lock処理</summary>
		Lock,

		/// <summary>FolderStatus処理</summary>
		FolderStatus,

		/// <summary>ClientRefresh処理</summary>
		ClientRefresh,

		/// <summary>送信ファイル送信登録処理</summary>
		FileSend,

		/// <summary>送信ファイル受取登録処理</summary>
		FileReceive,
	}

	/** 
	 * <summary>属性区分</summary>
	 **/
	public enum AttributeType
	{
		/// <summary>属性値未設定</summary>
		None = 0,

		/// <summary>自動処理中</summary>
		Auto = 1,

		/// <summary>ロック中</summary>
		/// <remarks>自分がロック中です。</remarks>
		Lock = 2, 
		
		/// <summary>キャビネット処理中</summary>
		Processing = 4, 

		/// <summary>競合状態</summary>
		Conflict = 8,

		/// <summary>キャビネット格納済</summary>
		/// <remarks>読み取り専用です。</remarks>
		Cabinet = 16, 

		/// <summary>一時ファイル</summary>
		Temporary = 32, 

		/// <summary>ダウンロード済</summary>
		Downloaded = 64, 

		/// <summary>読み取り専用</summary>
		ReadOnly = 128, 

		/// <summary>メタデータなし</summary>
		NoMetaData = 256,

	}

	/** 
	 * <summary>ロック操作時の実行データ部のロック状態の列挙型です。<para/></summary>
	 **/
	public enum LockStatus : int
	{
		/// <summary>エラー</summary>
		Error = -1,

		/// <summary>未ロック</summary>
		NoLocked = 0,

		/// <summary>自分でロック中</summary>
		SelfLocked = 1,

		/// <summary>他者にロック中</summary>
		OtherLocked = 2
	}

	/** 
	 * <summary>処理の応答区分です。<para/></summary>
	 **/
	public enum ReturnCode : int
	{
		/// <summary>正常終了</summary>
		Success = 0,

		/// <summary>異常終了</summary>
		Error,

		/// <summary>アカウントが見つからない</summary>
		AccountNotFound,

		/// <summary>アカウントがすでに存在する</summary>
		AccountAlreadyExists,

		/// <summary>ユーザ証明書が必須</summary>
		CertificateRequired,
	}

	/** 
	 * <summary>通知の応答区分です。<para/></summary>
	 **/
	public enum NotifyType : int
	{
		/// <summary>なし</summary>
		None = 0,

		/// <summary>Error</summary>
		Error = 1,
		
		/// <summary>Info</summary>
		Info = 2,
		
		/// <summary>Warn</summary>
		Warn = 3,
	}

	/** 
	 * <summary>エラーコード</summary>
	 **/
	public enum ErrorCode : int
	{
		/// <summary>なし</summary>
		None = 0,

		/// <summary>アクセス拒否</summary>
		AccessDenied = 1,

		/// <summary>アカウントのロックアウト</summary>
		AccountLockout = 2,

		/// <summary>サイズの大きいエンティティ</summary>
		EntityTooLarge = 3,

		/// <summary>フォルダに項目が存在する</summary>
		FolderNotEmpty = 4,

		/// <summary>不完全な要求</summary>
		IncompleteBody = 5,

		/// <summary>不正なダイジェスト</summary>
		InvalidDigest = 6,

		/// <summary>不正な範囲</summary>
		InvalidRange = 7,

		/// <summary>不正なURI</summary>
		InvalidURI = 8,

		/// <summary>キーの指定が長すぎる</summary>
		KeyTooLong = 9,

		/// <summary>構文の誤ったXML</summary>
		MalformedXML = 10,

		/// <summary>メッセージの長さ超過</summary>
		MaxMessageLengthExceeded = 11,

		/// <summary>許可されていないメソッド</summary>
		MethodNotAllowed = 12,

		/// <summary>Content-Lengthがない</summary>
		MissingContentLength = 13,

		/// <summary>キーが存在しない</summary>
		NoSuchKey = 14,

		/// <summary>サポート対象外の機能</summary>
		NotImplemented = 15,

		/// <summary>前提条件の不備</summary>
		PreconditionFailed = 16,

		/// <summary>署名とダイジェストの不一致</summary>
		SignatureDoseNotMatch = 17,

		/// <summary>不正な内部条件</summary>
		InternalError = 18,

		/// <summary>オブジェクトロック中(クライアント側対象)</summary>
		ObjectLocked = 19,

		/// <summary>クライアントの接続エラー</summary>
		ConnectionError = 20,

		/// <summary>未分類のエラー</summary>
		Unkown = 21,
	}

	/** 
	 * <summary>ログイン状態</summary>
	 **/
	public enum LogInStatus : int
	{
		/// <summary>ログアウト中 </summary>
		LogOut = 0,

		/// <summary>ログイン中</summary>
		LogIn = 1
	}

	/** 
	 * <summary>エージェントプロキシの区分</summary>
	 **/
	public enum ProxyUserMode : int
	{
		// エージェントプロキシでLogOffUserを使用
		LogoffUser = 0,

		// エージェントプロキシでLogOnUserを使用
		LogonUser = 1,
	}

	/// <summary>通知区分</summary>
	public enum DordetiaNotifyType : int
	{
		/// <summary> Docab自体からのお知らせ(バルーン表示等)</summary> 
		Notice = 1,

		/// <summary>他端末・他ユーザーによる変更通知</summary>
		Update = 2
	}

	/// <summary> COPYDATA送信用構造体</summary>
	public struct COPYDATASTRUCT
	{
		/// <summary> 送信用データ値</summary>
		public IntPtr dwData;

		/// <summary> 送信用データサイズ</summary>
		public IntPtr cbData;

		/// <summary> 送信用データの内容 UnicodeのString→ char*</summary>
		[System.Runtime.InteropServices.MarshalAs(
				System.Runtime.InteropServices.UnmanagedType.LPWStr)]
		public string lpData;
	}
}
