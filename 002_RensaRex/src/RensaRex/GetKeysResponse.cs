/*
 * Reads a JSON key listing into a list of Contents entries and a HasNext flag. BindResponseBody
 * walks the objectList array, maps each object's properties to typed values with a fallback for
 * each absent property, and appends one Contents per element in array order. HasNext and its text
 * form are set only after the whole array is read. GetSortedCotentsList gives a view ordered by
 * KeyName with one entry per name.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;

namespace RensaRex
{
    public class GetKeysResponse : UserAPIResponseBase
    {
        /// <summary>
        /// Text form of the hasNext value from ToString; a JSON true gives "True".
        /// </summary>
        protected string HasNextTxt { get; set; }
        public bool HasNext { get; set; }

        /// <summary>
        /// Initialized at construction, so ContentsList is an empty list rather than null before
        /// any parsing. BindResponseBody appends to it and never clears it.
        /// </summary>
        protected List<Contents> contentsList = new List<Contents>();
        public List<Contents> ContentsList
        {
            get { return this.contentsList; }
        }

        public override bool IsBinaryBody
        {
            get
            {
                return false;
            }
        }

        public GetKeysResponse(HttpWebResponse response) : base(response)
        {
        }

        protected override void BindResponseBody(HttpWebResponse response, JObject jobj)
        {

            // hasNext is required. If it is absent, jvHasNext is null and the read below throws
            // NullReferenceException; a value that is not a JSON boolean fails the unboxing cast.
            JValue jvHasNext = (JValue)jobj["hasNext"];
            bool hasNext = (bool)jvHasNext.Value;

            // objectList
            JArray ja_ObjectList = (JArray)jobj["objectList"];

            // objectList must be present and an array: if it is absent, the foreach throws
            // NullReferenceException, and each element must be a JSON object for the cast below.
            foreach (JToken jt in ja_ObjectList)
            {
                JObject jo_Object = (JObject)jt;
                JValue jvObjectId = (JValue)jo_Object["objectId"];
                JValue jvKeyName = (JValue)jo_Object["keyName"];
                JValue jvName = (JValue)jo_Object["name"];
                JValue jvObjectType = (JValue)jo_Object["objectType"];
                JValue jvContentType = (JValue)jo_Object["contentType"];
                JValue jvCreateUserName = (JValue)jo_Object["createUserName"];
                JValue jvCreateTime = (JValue)jo_Object["createTime"];
                JValue jvModifyUserName = (JValue)jo_Object["modifyUserName"];
                JValue jvModifyTime = (JValue)jo_Object["modifyTime"];
                JValue jvAccessRight = (JValue)jo_Object["accessRight"];
                JValue jvLockStatus = (JValue)jo_Object["lockStatus"];
                JValue jvLockOwnerId = (JValue)jo_Object["lockOwnerId"];
                JValue jvLockOwnerName = (JValue)jo_Object["lockOwnerName"];
                JValue jvContentsModifyTime = (JValue)jo_Object["contentsModifyTime"];
                JValue jvDeleted = (JValue)jo_Object["deleted"];
                JValue jvHash = (JValue)jo_Object["hash"];
                JValue jvSize = (JValue)jo_Object["size"];
                JValue jvCurrentVersionNum = (JValue)jo_Object["currentVersionNum"];
                JValue jvFileId = (JValue)jo_Object["fileId"];
                JValue jvAvailableSize = (JValue)jo_Object["availableSize"];

                // コンテンツ
                long cObjectId = (jvObjectId != null) ? (long)jvObjectId.Value : 0;    // objectId
                string cKeyName = (jvKeyName != null) ? (string)jvKeyName.Value : "";    // キー名
                // Name, ContentType and the three lock fields default to null when absent; the
                // other strings default to an empty string.
                string cName = (jvName != null) ? (string)jvName.Value : null;   // ファイル名
                // A missing objectType becomes "", which the Contents constructor cannot parse as
                // DordetiaObjectType, so such an entry throws.
                string cObjectType = (jvObjectType != null) ? (string)jvObjectType.Value : "";    // オブジェクト種別
                string cContentType = (jvContentType != null) ? (string)jvContentType.Value : null;  // コンテンツタイプ
                string cCreateUserName = (jvCreateUserName != null) ? (string)jvCreateUserName.Value : "";    // 作成者
                // An absent time becomes DateTime.Now at parse time, so it cannot be told apart
                // from a real timestamp; the (DateTime) cast succeeds only when Value already
                // holds a DateTime.
                DateTime cCreateTimeName = (jvCreateTime != null) ? (DateTime)jvCreateTime.Value : DateTime.Now;    // 作成日時
                string cModifyUserName = (jvModifyUserName != null) ? (string)jvModifyUserName.Value : "";   // 更新者
                DateTime cModifyTimeName = (jvModifyTime != null) ? (DateTime)jvModifyTime.Value : DateTime.Now;    // 更新日時
                string cAccessRight = (jvAccessRight != null) ? (string)jvAccessRight.Value : "";    // アクセス権設定
                string cLockStatus = (jvLockStatus != null) ? (string)jvLockStatus.Value : null; // ロック状態
                string cLockOwnerId = (jvLockOwnerId != null) ? (string)jvLockOwnerId.Value : null; // ロック者ID
                string cLockOwnerName = (jvLockOwnerName != null) ? (string)jvLockOwnerName.Value : null;   // ロック者名
                DateTime cContentsModifyTime = (jvContentsModifyTime != null) ? (DateTime)jvContentsModifyTime.Value : DateTime.Now;    // コンテンツ更新日時
                // Unlike the direct casts around it, Convert.ToBoolean accepts a JSON boolean, a
                // number (nonzero is true) or the text "true" or "false".
                bool cDeleted = (jvDeleted != null) ? Convert.ToBoolean( jvDeleted.Value ) : false; // 削除フラグ
                string cHash = (jvHash != null) ? (string)jvHash.Value : "";    // ハッシュ値
                long cSize = (jvSize != null) ? (long)jvSize.Value : 0; // サイズ（バイト単位）
                // These three nullable fields stay null when the property is absent, so callers
                // can tell a missing value from 0. A JSON null also gives null here, because
                // unboxing a null Value to long? succeeds.
                long? cCurrentVersionNum = (jvCurrentVersionNum == null) ? (long?)null : (long?)jvCurrentVersionNum.Value; // 最新バージョン番号
                long? cFileId = (jvFileId == null) ? (long?)null : (long?)jvFileId.Value; // ファイルID
                long? cAvailableSize = (jvAvailableSize == null) ? (long?)null : (long?)jvAvailableSize.Value; // 残り使用可能容量

                // コンテンツ管理クラスのインスタンス化
                Contents c = new Contents(cObjectId, cKeyName, cName, cObjectType, cContentType, cCreateUserName, cCreateTimeName, cModifyUserName, cModifyTimeName, cAccessRight, cLockStatus, cLockOwnerId, cLockOwnerName, cContentsModifyTime, cDeleted, cHash, cSize, cCurrentVersionNum, cFileId, cAvailableSize);
                // コンテンツ リストへの追加
                this.contentsList.Add(c);
            }

            // Set after the loop, so if any entry throws, HasNext keeps false and HasNextTxt stays
            // null.
            this.HasNextTxt = jvHasNext.Value.ToString();
            this.HasNext = (bool)jvHasNext.Value;
        }

        /// <summary>
        /// Builds a view ordered by KeyName. Entries go into a SortedList keyed by KeyName, the
        /// first entry for each name wins, and later duplicates are skipped; for example, names b,
        /// a, b give a, then the first b. A KeyName that is null makes ContainsKey throw
        /// ArgumentNullException.
        /// </summary>
        public IList<Contents> GetSortedCotentsList()
        {
            // The default string comparer is culture-sensitive, so the order follows the current
            // culture rather than ordinal comparison.
            var ret = new SortedList<string, Contents>();
            foreach (var content in contentsList)
            {
                if (!ret.ContainsKey(content.KeyName))
                {
                    ret.Add(content.KeyName, content);
                }
            }
            // The returned Values list is read-only; changing it throws NotSupportedException.
            return ret.Values;
        }

        /// <summary>
        /// Plain holder for one objectList element with public setters; only ObjectType is derived,
        /// parsed from the object type text.
        /// </summary>
        public class Contents
        {
            /// <summary>
            /// オブジェクトID
            /// </summary>
            public long ObjectId { get; set; }
            /// <summary>
            /// キー名
            /// </summary>
            public string KeyName { get; set; }
            /// <summary>
            /// ファイル名
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// オブジェクト種別（名称）
            /// </summary>
            public string ObjectTypeTxt { get; set; }
            /// <summary>
            /// オブジェクト種別
            /// </summary>
            public DordetiaObjectType ObjectType { get; set; }
            /// <summary>
            /// コンテンツタイプ（ドキュメントのみ）
            /// </summary>
            public string ContentType { get; set; }
            /// <summary>
            /// 作成者
            /// </summary>
            public string CreateUserName { get; set; }
            /// <summary>
            /// 作成日時
            /// </summary>
            public DateTime CreateTimeName { get; set; }
            /// <summary>
            /// 更新者
            /// </summary>
            public string ModifyUserName { get; set; }
            /// <summary>
            /// 更新日時
            /// </summary>
            public DateTime ModifyTimeName { get; set; }
            /// <summary>
            /// アクセス権設定
            /// </summary>
            public string AccessRight { get; set; }
            /// <summary>
            /// ロック状態
            /// </summary>
            public string LockStatus { get; set; }
            /// <summary>
            /// ロック者ID
            /// </summary>
            public string LockOwnerId { get; set; }
            /// <summary>
            /// ロック者名
            /// </summary>
            public string LockOwnerName { get; set; }
            /// <summary>
            /// コンテンツ更新日時
            /// </summary>
            public DateTime ContentsModifyTime { get; set; }
            /// <summary>
            /// 削除フラグ
            /// </summary>
            public bool Deleted { get; set; }
            /// <summary>
            /// ハッシュ値
            /// </summary>
            public string Hash { get; set; }
            /// <summary>
            /// サイズ（バイト単位）
            /// </summary>
            public long Size { get; set; }
            /// <summary>
            /// 最新バージョン番号
            /// </summary>
            public long? CurrentVersionNum { get; set; }
            /// <summary>
            /// ファイルID
            /// </summary>
            public long? FileId { get; set; }
            /// <summary>
            /// 残り使用可能容量
            /// </summary>
            public long? AvailableSize { get; set; }

            /// <summary>
            /// Copies each argument to its property; the ObjectType parse is the only conversion
            /// and the only step here that can throw.
            /// </summary>
            public Contents(long objectId, string keyName, string name
                , string objectType, string contentType, string createUserName, DateTime createTime, string modifyUserName, DateTime modifyTime, string accessRight, string lockStatus, string lockOwnerId, string lockOwnerName
                , DateTime contentsModifyTime, bool deleted, string hash, long size
                , long? currentVersionNum, long? fileId, long? availableSize
                )
            {
                this.ObjectId = objectId;
                this.KeyName = keyName;
                this.Name = name;
                this.ObjectTypeTxt = objectType;
                // Parsed ignoring case. Null text throws ArgumentNullException, empty or unknown
                // text throws ArgumentException, and numeric text maps to that number even without
                // a matching member.
                this.ObjectType = (DordetiaObjectType)System.Enum.Parse(typeof(DordetiaObjectType), objectType, true);
                this.ContentType = contentType;
                this.CreateUserName = createUserName;
                this.CreateTimeName = createTime;
                this.ModifyUserName = modifyUserName;
                this.ModifyTimeName = modifyTime;
                this.AccessRight = accessRight;
                this.LockStatus = lockStatus;
                this.LockOwnerId = lockOwnerId;
                this.LockOwnerName = lockOwnerName;
                this.ContentsModifyTime = (DateTime)contentsModifyTime;
                this.Deleted = deleted;
                this.Hash = hash;
                this.Size = size;
                this.CurrentVersionNum = currentVersionNum;
                this.FileId = fileId;
                this.AvailableSize = availableSize;
            }
        }
    }
}
