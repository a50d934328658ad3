using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 再読み込みレスポンスメッセージです
    /// </summary>
    public class RefreshResponseMessage :
    DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// Parameters プロパティ
        /// </summary>
        private List<RefreshResponseParameter> parameters;

        /// <summary>
        /// Parameters プロパティ
        /// </summary>
        public List<RefreshResponseParameter> Parameters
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

                foreach (var parameter in this.parameters)
                {
                    // Each entry has a 20-byte fixed part: a 4-byte attribute, an 8-byte size and
                    // an 8-byte FILETIME. This matches the layout of the four-argument
                    // EncodePathParameter in the request base class.
                    length += 20;
                    // For example, the path "x" gives 20 + 2 + DELIMITER_LEN bytes.
                    length += Encoding.Unicode.GetByteCount(parameter.Path) + ProtocolConst.DELIMITER_LEN;
                }

                return length;
            }
        }


        /// <summary>
        /// RefreshResponseMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageResponseBodyBase.RefreshResponseMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.RefreshResponseMessage()"/>
        public RefreshResponseMessage()
            : base()
        {
            // The list starts empty, not null, so DataNum and DataLength can be read at once.
            this.parameters = new List<RefreshResponseParameter>();
        }


        /// <summary>
        /// RefreshResponseMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// レスポンスメッセージのヘッダー情報
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.RefreshResponseMessage"/>
        public RefreshResponseMessage(
            DordetiaMessageHeaderBase header,
            List<RefreshResponseParameter> parameters)
            : base(header)
        {
            this.parameters = parameters;
        }


        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <remarks>
        /// 共有メモリにレスポンスボディのデータをファイルに書き込みます。
        /// </remarks>
        public override void Write(Guid guid)
        {
            // The map is named by the GUID string with a fixed capacity of 1000 bytes, so long
            // lists of entries must fit within that.
            using (var fileStream = MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
            using (var writer = new StreamWriter(fileStream))
            {
                // Each entry becomes four text lines: attribute as an int, size, last-modified,
                // then path. The reader must take them four at a time.
                foreach (var _parameter in this.parameters)
                {
                    writer.WriteLine(
                        (int)_parameter.Attribute);
                    writer.WriteLine(
                        _parameter.FileSize);
                    writer.WriteLine(
                        _parameter.LastModified);
                    writer.WriteLine(
                        _parameter.Path);
                    
                }
            }
        }


        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyから読まれたデータ</param>
        /// <remarks>
        /// 数バイトのバイナリデータ(レスポンスボディ)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
                // When the header reports no body, nothing is added to the list.
                if (header.DataLength > 0)
                {
                    int start = 0;

                    // The loop body always runs at least once, so a non-empty header needs a
                    // buffer holding at least one full entry.
                    do
                    {
                        AttributeType attribute;
                        long filesize;
                        DateTime lastModified;
                        string path;
                        this.DecodePathParameter(buf, start,
                            out attribute,
                            out filesize,
                            out lastModified,
                            out path);

                        RefreshResponseParameter parameter = new RefreshResponseParameter();
                        parameter.Attribute = attribute;
                        parameter.FileSize = filesize;
                        parameter.LastModified = lastModified;
                        parameter.Path = path;

                        // Entries are appended, so reading twice into the same instance duplicates
                        // them.
                        this.parameters.Add(parameter);
                        // The next entry starts after the 20-byte fixed part, the UTF-16 path and
                        // its delimiter. The loop ends once this offset reaches the end of the
                        // buffer.
                        start += 20 +
                            Encoding.Unicode.GetByteCount(path) +
                            ProtocolConst.DELIMITER_LEN;
                    } while (start < buf.Length);
                }
        }
    }
}
