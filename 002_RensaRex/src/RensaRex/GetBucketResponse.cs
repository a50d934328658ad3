/*
 * Turns the XML body of a bucket listing into read-only fields and a list of Contents entries,
 * each with nested Lock, Owner and Grant objects. BindResponseBody does all the parsing with
 * namespace-qualified XPath queries, and most values are kept twice: as raw text and as a parsed
 * DateTime, number, bool or enum. Optional elements get fallback values, while a missing required
 * element makes parsing throw. GetSortedCotentsList then returns the parsed entries ordered by
 * key, with duplicates dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;

namespace RensaRex
{
    /// <summary>
    /// バケット操作APIのレスポンスのクラス
    /// </summary>
    public class GetBucketResponse : DordetiaResponseBase
    {
        /// <summary>
        /// バケット名称
        /// </summary>
        protected string name;
        /// <summary>
        /// 条件キー値
        /// </summary>
        protected string prefix;
        /// <summary>
        /// 条件キー値マーカー
        /// </summary>
        protected string marker;
        /// <summary>
        /// 前回取得時 更新日時特定時の日付（文字）
        /// </summary>
        protected string modifiedSinceText;
        /// <summary>
        /// 前回取得時 更新日時特定時の日付
        /// </summary>
        protected DateTime modifiedSince;
        /// <summary>
        /// 最大取得コンテンツ数（文字）
        /// </summary>
        protected string maxKeysText;
        /// <summary>
        /// 最大取得コンテンツ数
        /// </summary>
        protected int maxKeys;
        /// <summary>
        /// 続きと値なし／有り
        /// <para>True/False</para>
        /// </summary>
        protected string isTruncatedText;
        /// <summary>
        /// 続きの値なし／有り
        /// </summary>
        protected bool isTruncated;
        /// <summary>
        /// コンテンツ一覧
        /// </summary>
        protected List<Contents> contentsList;

        /// <summary>
        /// バケット名
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }
        /// <summary>
        ///条件キー値
        /// </summary>
        public string Prefix
        {
            get { return this.prefix; }
        }
        /// <summary>
        /// 条件キー値マーカー
        /// </summary>
        public string Marker
        {
            get { return this.marker; }
        }
        /// <summary>
        /// 前回取得時 更新日時特定時の日付（文字）
        /// </summary>
        public string ModifiedSinceText
        {
            get { return this.modifiedSinceText; }
        }
        /// <summary>
        /// 前回取得時 更新日時特定時の日付
        /// </summary>
        public DateTime ModifiedSince
        {
            // DateTime.MinValue means the ModifiedSince element was absent; ModifiedSinceText is
            // then an empty string.
            get { return this.modifiedSince; }
        }
        /// <summary>
        /// 最大取得コンテンツ数（文字）
        /// </summary>
        public string MaxKeysText
        {
            get { return this.maxKeysText; }
        }
        /// <summary>
        /// 最大取得コンテンツ数
        /// </summary>
        public int MaxKeys
        {
            get { return this.maxKeys; }
        }
        /// <summary>
        /// 続きの値なし／有り（文字）
        /// <para>True/False</para>
        /// </summary>
        public string IsTruncatedText
        {
            get { return this.isTruncatedText; }
        }
        /// <summary>
        /// 続きの値なし／有り
        /// </summary>
        public bool IsTruncated
        {
            // Parsed from IsTruncatedText by Convert.ToBoolean during BindResponseBody.
            get { return this.isTruncated; }
        }
        /// <summary>
        /// コンテンツ一覧
        /// </summary>
        public List<Contents> ContentsList
        {
            // Holds null until BindResponseBody has run, because the field is assigned only there.
            // After that it lists entries in document order, duplicates included.
            get { return this.contentsList; }
        }

        /// <summary>
        /// バイナリデータを返すかどうか
        /// </summary>
        public override bool IsBinaryBody
        {
            get { return false; }
        }

        /// <summary>
        /// バケット操作APIのレスポンスのコンストラクタ
        /// </summary>
        /// <param name="response">HttpWebResponseクラスのインスタンス</param>
        public GetBucketResponse(HttpWebResponse response)
            : base(response)
        {
        }

        /// <summary>
        /// レスポンスボディーのXmlドキュメントクラスのインスタンスを作成する
        /// </summary>
        /// <param name="response">HTTPレスポンスへの参照</param>
        /// <param name="xml">HTTPレスポンスから取得したXmlドキュメントへの参照</param>
        protected override void BindResponseBody(HttpWebResponse response, XmlDocument xml)
        {
            // 名前空間管理クラス作成（xpath解析用）
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
            // XPath 1.0 names without a prefix match only elements in no namespace. So the root
            // element's namespace URI is bound to the prefix ns, and every query below puts ns: on
            // each step.
            nsmgr.AddNamespace("ns", xml.DocumentElement.NamespaceURI);

            // バケット名称
            this.name = xml.SelectSingleNode("/ns:ListBucketResult/ns:Name/text()", nsmgr).Value;

            // 条件キー値
            XmlNode n = xml.SelectSingleNode("/ns:ListBucketResult/ns:Prefix/text()", nsmgr);
            // Name, MaxKeys and IsTruncated are read without a null check. A missing or empty
            // element of those names has no text node, so .Value throws NullReferenceException.
            // Prefix, Marker and ModifiedSince fall back to empty values instead.
            if (n != null)
            {
                this.prefix = n.Value;
            }
            else
            {
                // An empty Prefix element also has no text node, so it lands here as string.Empty
                // too.
                this.prefix = string.Empty;
            }
            // 条件キー値マーカー
            n = xml.SelectSingleNode("/ns:ListBucketResult/ns:Marker/text()", nsmgr);
            if (n != null)
            {
                this.marker = n.Value;
            }
            else
            {
                this.marker = string.Empty;
            }

            // 前回取得時 更新日時特定時の日付
            n = xml.SelectSingleNode("/ns:ListBucketResult/ns:ModifiedSince/text()", nsmgr);
            if (n != null)
            {
                this.modifiedSinceText = n.Value;
                // Parsed with invariant culture, so the result does not depend on the machine's
                // regional settings; text that DateTime.Parse cannot read throws FormatException.
                this.modifiedSince = DateTime.Parse(this.modifiedSinceText, DateTimeFormatInfo.InvariantInfo);
            }
            else
            {
                this.modifiedSinceText = string.Empty;
                // MinValue marks the absence, so callers can test the DateTime instead of the
                // empty text.
                this.modifiedSince = DateTime.MinValue;
            }

            // 最大取得コンテンツ数
            this.maxKeysText = xml.SelectSingleNode("/ns:ListBucketResult/ns:MaxKeys/text()", nsmgr).Value;
            // Convert.ToInt32 throws FormatException for non-numeric text and OverflowException
            // beyond Int32 range; for example "1000" gives 1000.
            this.maxKeys = Convert.ToInt32(this.maxKeysText);

            // 続きの値なし／有り
            this.isTruncatedText = xml.SelectSingleNode("/ns:ListBucketResult/ns:IsTruncated/text()", nsmgr).Value;
            // Convert.ToBoolean on a string accepts only "true" or "false" in any letter case and
            // throws FormatException otherwise.
            this.isTruncated = Convert.ToBoolean(this.isTruncatedText);

            // コンテンツ一覧
            this.contentsList = new List<Contents>();
            // SelectNodes returns the Contents elements in document order. When there are none, it
            // returns an empty list and contentsList stays empty.
            XmlNodeList nodes = xml.SelectNodes("/ns:ListBucketResult/ns:Contents", nsmgr);
            // Paths inside the loop are relative to each Contents element. Key, LastModified,
            // ETag, Size, StorageClass, ObjectType, LockStatus, Lock with its Status, Deleted, and
            // Owner with its DisplayName are all required; a missing one throws
            // NullReferenceException and aborts the whole parse.
            foreach (XmlNode node in nodes)
            {
                // コンテンツ
                string cKey = node.SelectSingleNode("ns:Key/text()", nsmgr).Value;  // キー名
                string cLastModified = node.SelectSingleNode("ns:LastModified/text()", nsmgr).Value;    // 更新日時
                n = node.SelectSingleNode("ns:ContentLastModified/text()", nsmgr); // コンテンツ更新日時
                // A missing ContentLastModified takes the LastModified text, so both dates are
                // equal for such an entry and the constructor never parses null.
                string cContentLastModified = n != null ? n.Value : cLastModified;
                // The trim below strips double quotes from both ends only: a value of abc wrapped
                // in quotes becomes abc, and quotes in the middle are kept.
                string cETag = node.SelectSingleNode("ns:ETag/text()", nsmgr).Value;    // エンティティタグ
                // ダブルクォーテーションを削除
                cETag = cETag.Trim(new char[] { '"' });
                // Size stays text here; the Contents constructor converts it to long.
                string cSize = node.SelectSingleNode("ns:Size/text()", nsmgr).Value;    // サイズ
                string cStorageClass = node.SelectSingleNode("ns:StorageClass/text()", nsmgr).Value;    // ストレージクラス
                string cObjectType = node.SelectSingleNode("ns:ObjectType/text()", nsmgr).Value;    // オブジェクト種別
                string cLockStatus = node.SelectSingleNode("ns:LockStatus/text()", nsmgr).Value;    // ロック状態

                // ロック
                XmlNode lck = node.SelectSingleNode("ns:Lock", nsmgr);
                // This status comes from the Lock element's own Status child, separate from the
                // entry-level LockStatus read above; both are parsed as DordetiaLockStatus
                // ignoring case.
                string lStatus = lck.SelectSingleNode("ns:Status/text()", nsmgr).Value; // ステータス
                // 所有者
                XmlNode own = lck.SelectSingleNode("ns:Owner", nsmgr);
                // 可変項目の初期化
                string lOwnerId = string.Empty;    // 所有者ID
                // Both lock owner values default to empty strings. A Lock without an Owner
                // element, or an Owner missing either child, therefore still yields an Owner
                // object rather than null.
                string lOwnerDisplayName = string.Empty;   // 表示名
                if (own != null)
                {
                    // 所有者ID取得（存在する場合のみ取得）
                    if (own.SelectSingleNode("ns:ID/text()", nsmgr) != null)
                    {
                        // Each optional child is queried twice: once for the null test and once
                        // for its value.
                        lOwnerId = own.SelectSingleNode("ns:ID/text()", nsmgr).Value;    // 所有者ID
                    }
                    // 表示名（存在する場合のみ取得）
                    if (own.SelectSingleNode("ns:DisplayName/text()", nsmgr) != null)
                    {
                        lOwnerDisplayName = own.SelectSingleNode("ns:DisplayName/text()", nsmgr).Value;   // 表示名
                    }
                }
                // - 所有者情報クラスのインスタンス化
                Owner lockOwner = new Owner(lOwnerId, lOwnerDisplayName);
                // ロック情報クラスのインスタンス化
                Lock cLock = new Lock(lStatus, lockOwner);

                // 論理削除フラグ
                string cDeleted = node.SelectSingleNode("ns:Deleted/text()", nsmgr).Value;

                // 所有者
                XmlNode cown = node.SelectSingleNode("ns:Owner", nsmgr);
                // The entry Owner always gets an empty ID, because only DisplayName is read from
                // the XML for it; a missing DisplayName throws.
                string cOwnerId = string.Empty;    // 所有者ID
                string cOwnerDisplayName = cown.SelectSingleNode("ns:DisplayName/text()", nsmgr).Value;   // 表示名
                // 所有者管理クラスのインスタンス化
                Owner cOwner = new Owner(cOwnerId, cOwnerDisplayName);

                // アクセスコントロール
                // - パーミッション リスト
                List<DordetiaPermissionType> permissionList = new List<DordetiaPermissionType>();
                // -- パーミッション パース（ループ用）
                XmlNodeList gntNodes = node.SelectNodes("ns:Grant/ns:Permission", nsmgr);
                // Each Permission text must match a DordetiaPermissionType name exactly; the parse is
                // case-sensitive and an unknown name throws ArgumentException.
                foreach (XmlNode gntNode in gntNodes)
                {
                    // Permission
                    string pn = gntNode.SelectSingleNode("text()", nsmgr).Value;
                    // 単一のパーミッションタイプをリストに追加
                    permissionList.Add((DordetiaPermissionType)Enum.Parse(typeof(DordetiaPermissionType), pn));
                }
                // -- パーミッション管理クラスのインスタンス化
                Grant cGrant = new Grant(permissionList);

                // コンテンツ管理クラスのインスタンス化
                Contents c = new Contents(cKey, cLastModified, cContentLastModified, cETag, cSize, cStorageClass, cObjectType, cLockStatus, cDeleted, cLock, cOwner, cGrant);
                // コンテンツ リストへの追加
                this.contentsList.Add(c);
            }
        }

        /// <summary>
        /// Builds a key-ordered view of contentsList. Entries go into a SortedList keyed by Key,
        /// the first entry for each key is kept, later ones with the same key are skipped, and the
        /// list's Values are returned. For example, keys b, a, b give a, then the first b. The
        /// foreach throws if contentsList is still null.
        /// </summary>
        public IList<Contents> GetSortedCotentsList()
        {
            // SortedList orders keys with the default string comparer, which is culture-sensitive,
            // so mixed case or symbols may sort differently from an ordinal order.
            var ret = new SortedList<string, Contents>();
            foreach (Contents content in contentsList)
            {
                if (!ret.ContainsKey(content.Key))
                {
                    ret.Add(content.Key, content);
                }
            }
            // The returned Values list is read-only; Add or Remove through it throws
            // NotSupportedException.
            return ret.Values;
        }


        /// <summary>
        /// コンテンツクラス
        /// </summary>
        public class Contents
        {
            /// <summary>
            /// キー名
            /// </summary>
            private string key;
            /// <summary>
            /// 更新日時
            /// </summary>
            private DateTime lastModified;
            /// <summary>
            /// 更新日時（文字）
            /// </summary>
            private string lastModifiedText;
            /// <summary>
            /// コンテンツ更新日時
            /// </summary>
            private DateTime contentLastModified;
            /// <summary>
            /// コンテンツ更新日時（文字）
            /// </summary>
            private string contentLastModifiedText;
            /// <summary>
            /// エンティティタグ
            /// </summary>
            private string etag;
            /// <summary>
            /// サイズ
            /// </summary>
            private long size;
            /// <summary>
            /// サイズ（文字）
            /// </summary>
            private string sizeText;
            /// <summary>
            /// ストレージクラス
            /// </summary>
            private string storageClass;
            /// <summary>
            /// オブジェクト種別
            /// </summary>
            private DordetiaObjectType objectType;
            /// <summary>
            ///  オブジェクト種別（文字）
            /// </summary>
            private string objectTypeText;
            /// <summary>
            /// ロック状態
            /// </summary>
            private DordetiaLockStatus lockStatus;
            /// <summary>
            ///  ロック状態（文字）
            /// </summary>
            private string lockStatusText;
            /// <summary>
            /// ロック
            /// </summary>
            private Lock locked;
            /// <summary>
            /// 論理削除フラグ
            /// </summary>
            private bool deleted;
            /// <summary>
            /// 論理削除フラグ（文字）
            /// </summary>
            private string deletedText;
            /// <summary>
            /// 所有者
            /// </summary>
            private Owner owner;
            /// <summary>
            /// アクセスコントロール
            /// </summary>
            private Grant grant;

            /// <summary>
            /// キー名
            /// </summary>
            public string Key
            {
                get { return this.key; }
            }
            /// <summary>
            /// 更新日時
            /// </summary>
            public DateTime LastModified
            {
                get { return this.lastModified; }
            }
            /// <summary>
            /// 更新日時（文字）
            /// </summary>
            public string LastModifiedText
            {
                get { return this.lastModifiedText; }
            }
            /// <summary>
            /// コンテンツ更新日時
            /// </summary>
            public DateTime ContentLastModified
            {
                get { return this.contentLastModified; }
            }
            /// <summary>
            /// コンテンツ更新日時（文字）
            /// </summary>
            public string ContentLastModifiedText
            {
                get { return this.contentLastModifiedText; }
            }
            /// <summary>
            /// エンティティタグ
            /// </summary>
            public string ETag
            {
                get { return this.etag; }
            }
            /// <summary>
            /// サイズ
            /// </summary>
            public long Size
            {
                // Converted from SizeText with Convert.ToInt64, so sizes beyond Int32 range are
                // kept.
                get { return this.size; }
            }
            /// <summary>
            /// サイズ（文字）
            /// </summary>
            public string SizeText
            {
                get { return this.sizeText; }
            }
            /// <summary>
            /// ストレージクラス
            /// </summary>
            public string StorageClass
            {
                get { return this.storageClass; }
            }
            /// <summary>
            /// オブジェクト種別
            /// </summary>
            public DordetiaObjectType ObjectType
            {
                // Parsed ignoring case; ObjectTypeText keeps the original spelling.
                get { return this.objectType; }
            }
            /// <summary>
            /// オブジェクト種別（文字）
            /// </summary>
            public string ObjectTypeText
            {
                get { return this.objectTypeText; }
            }
            /// <summary>
            /// ロック状態
            /// </summary>
            public DordetiaLockStatus LockStatus
            {
                get { return this.lockStatus; }
            }
            /// <summary>
            /// ロック状態（文字）
            /// </summary>
            public string LockStatusText
            {
                get { return this.lockStatusText; }
            }
            /// <summary>
            /// ロック
            /// </summary>
            public Lock Lock
            {
                get { return this.locked; }
            }
            /// <summary>
            /// 論理削除フラグ
            /// </summary>
            public bool Deleted
            {
                // Parsed from DeletedText with Convert.ToBoolean.
                get { return this.deleted; }
            }
            /// <summary>
            /// 論理削除フラグ（文字）
            /// </summary>
            public string DeletedText
            {
                get { return this.deletedText; }
            }
            /// <summary>
            /// 所有者
            /// </summary>
            public Owner Owner
            {
                get { return this.owner; }
            }
            /// <summary>
            /// アクセスコントロール
            /// </summary>
            public Grant Grant
            {
                get { return this.grant; }
            }


            /// <summary>
            /// コンテンツクラスのコンストラクタ
            /// </summary>
            /// <param name="key">キー名</param>
            /// <param name="lastModified">更新日時</param>
            /// <param name="contentLastModified">コンテンツ更新日時</param>
            /// <param name="etag">エンティティタグ</param>
            /// <param name="size">サイズ</param>
            /// <param name="storageClass">ストレージクラス</param>
            /// <param name="objectType">オブジェクト種別</param>
            /// <param name="lockStatus">ロック状態</param>
            /// <param name="deleted">論理削除フラグ</param>
            /// <param name="locked">ロック</param>
            /// <param name="owner">オーナー</param>
            /// <param name="grant">アクセスコントロール</param>
            public Contents(string key, string lastModified, string contentLastModified, string etag,
                string size, string storageClass, string objectType, string lockStatus,
                string deleted, Lock locked, Owner owner, Grant grant)
            {
                // Every parse below runs inside the constructor. One malformed date, size, object
                // type, lock status or deleted flag throws, and no Contents is created; each
                // parsed value is stored next to its raw text.
                this.key = key;
                this.lastModifiedText = lastModified;   // 更新日時
                // Invariant culture makes parsing the same on any machine; text that carries a
                // time zone is converted to local time by DateTime.Parse.
                this.lastModified = DateTime.Parse(lastModified, DateTimeFormatInfo.InvariantInfo);
                this.contentLastModifiedText = contentLastModified; // コンテンツ更新日時
                this.contentLastModified = DateTime.Parse(contentLastModified, DateTimeFormatInfo.InvariantInfo);
                this.etag = etag;
                this.sizeText = size;  // サイズ
                // Convert.ToInt64 throws FormatException on non-numeric text; for example
                // "1048576" gives 1048576.
                this.size = Convert.ToInt64(size);
                this.storageClass = storageClass;
                this.objectTypeText = objectType;  // オブジェクト種別
                // The true argument makes the match case-insensitive; unknown names throw
                // ArgumentException. Enum.Parse also accepts numeric text and yields that
                // underlying value even when no member has it.
                this.objectType = (DordetiaObjectType)Enum.Parse(typeof(DordetiaObjectType), objectType, true);
                this.lockStatusText = lockStatus;  // ロック状態
                this.lockStatus = (DordetiaLockStatus)Enum.Parse(typeof(DordetiaLockStatus), lockStatus, true);
                this.deletedText = deleted;    // 論理削除フラグ
                // Only "true" or "false" in any letter case are accepted; any other text throws
                // FormatException.
                this.deleted = Convert.ToBoolean(deleted);
                this.locked = locked;
                this.owner = owner;
                this.grant = grant;
            }
        }

        /// <summary>
        /// ロッククラス
        /// </summary>
        public class Lock
        {
            /// <summary>
            /// ロックステータス
            /// </summary>
            private DordetiaLockStatus status;
            /// <summary>
            /// ロックステータス（文字）
            /// </summary>
            private string statusText;
            /// <summary>
            /// オーナー
            /// </summary>
            private Owner owner;

            /// <summary>
            /// ロックステータス
            /// </summary>
            public DordetiaLockStatus Status
            {
                get { return this.status; }
            }
            /// <summary>
            /// ロックステータス（文字）
            /// </summary>
            public string StatusText
            {
                get { return this.statusText; }
            }
            /// <summary>
            /// オーナー
            /// </summary>
            public Owner Owner
            {
                get { return this.owner; }
            }

            /// <summary>
            /// ロッククラスのコンストラクタ
            /// </summary>
            /// <param name="status">ステータス</param>
            /// <param name="owner">オーナー</param>
            public Lock(string status, Owner owner)
            {
                this.statusText = status;
                // Parsed ignoring case, like the entry-level lock status; StatusText keeps the
                // original text.
                this.status = (DordetiaLockStatus)Enum.Parse(typeof(DordetiaLockStatus), status, true);
                // When built by BindResponseBody this is never null, because an Owner is always
                // created, possibly holding empty strings.
                this.owner = owner;
            }
        }

        /// <summary>
        /// オーナークラス
        /// </summary>
        public class Owner
        {
            /// <summary>
            /// ID
            /// </summary>
            private string id;
            /// <summary>
            /// 表示名
            /// </summary>
            private string displayName;

            /// <summary>
            /// ID
            /// </summary>
            public string ID
            {
                get { return this.id; }
            }
            /// <summary>
            /// 表示名
            /// </summary>
            public string DisplayName
            {
                get { return this.displayName; }
            }

            /// <summary>
            /// オーナークラスのコンストラクタ
            /// </summary>
            /// <param name="id">ユーザーID</param>
            /// <param name="displayName">表示名</param>
            public Owner(string id, string displayName)
            {
                // Stores the values as given; BindResponseBody passes empty strings, not null, for
                // absent parts.
                this.id = id;
                this.displayName = displayName;
            }
        }

        /// <summary>
        /// グラントクラス
        /// </summary>
        public class Grant
        {
            /// <summary>
            /// パーミッションリスト
            /// </summary>
            private List<DordetiaPermissionType> permissionList;

            /// <summary>
            /// パーミッションリスト
            /// </summary>
            public List<DordetiaPermissionType> PermissionList
            {
                get { return this.permissionList; }
            }

            /// <summary>
            /// アクセスコントロールクラスのコンストラクタ
            /// </summary>
            /// <param name="permissionList">パーミッションリスト</param>
            public Grant(List<DordetiaPermissionType> permissionList)
            {
                // Keeps the caller's list instance rather than a copy, so later changes to that
                // list show through PermissionList.
                this.permissionList = permissionList;
            }
        }
    }
}
