using System;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 文書のロック解除要求のリクエストメッセージクラス
    /// </summary>
    public class UnlockRequestMessage :
        DordetiaMessageRequestBodyBase
    {
        /// <summary>
        /// Parameters プロパティ
        /// </summary>
        private List<UnlockRequestParameter> parameters;

        /// <summary>
        /// This is the list of paths to unlock. Each element turns into one NUL-terminated path in
        /// the body.
        /// </summary>
        public List<UnlockRequestParameter> Parameters
        {
            get { return this.parameters; }
            set { this.parameters = value; }
        }


        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // The count is one per parameter.
            get { return this.parameters.Count; }
        }

        /// <summary>
        /// DataLength プロパティ
        /// </summary>
        /// <remarks>
        /// ボディー部のデータ長を取得します。
        /// </remarks>
        public override int DataLength
        {
            get
            {
                int length = 0;

                foreach (var parameter in parameters)
                {
                    // Write sends only the path. For example, the path "ab" adds 4 + DELIMITER_LEN
                    // bytes.
                    length += Encoding.Unicode.GetByteCount(parameter.Path) + ProtocolConst.DELIMITER_LEN;
                }

                return length;
            }
        }


        /// <summary>
        /// UnlockRequestMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageRequestBodyBase.UnlockRequestMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.UnlockRequestMessage()"/>
        public UnlockRequestMessage()
            : base()
        {
            this.parameters = new List<UnlockRequestParameter>();
        }


        /// <summary>
        /// UnlockRequestMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// リクエストメッセージのヘッダー情報
        /// </param>
        /// <param name="parameters">
        /// 転送対象文書のURI
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageRequestBodyBase.UnlockRequestMessage"/>
        public UnlockRequestMessage(
            DordetiaMessageHeaderBase header,
            List<UnlockRequestParameter> parameters)
            : base(header)
        {
            this.parameters = parameters;
        }


        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を作成します。
        /// </remarks>
        public override string Write()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] buf = null;

                foreach (var parameter in this.parameters)
                {
                    // Each path is written in UTF-16 with a trailing NUL. Nothing else is sent per
                    // parameter.
                    buf = this.EncodePathParameter(parameter.Path);
                    stream.Write(buf, 0, buf.Length);
                }
                buf = stream.ToArray();
                return Convert.ToBase64String (buf); 
            }
        }


        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyから読まれたデータ</param>
        /// <remarks>
        /// 数バイトのバイナリデータ(リクエストボディ)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
            // When the header reports no body, no parameters are added.
            if (this.header.DataLength > 0)
            {
                {
                    // The whole buffer is treated as NUL-separated paths. Trailing NULs are
                    // trimmed so the last terminator does not produce an empty entry.
                    string[] pathList = Encoding.Unicode.GetString(buf).TrimEnd('\0').Split('\0');
                    foreach (var path in pathList)
                    {
                        var parameter = new UnlockRequestParameter();
                        parameter.Path = path;
                        // Parameters are appended, so any that were already in the list stay
                        // there.
                        this.parameters.Add(parameter);
                    }
                }
            }
        }
    }
}
