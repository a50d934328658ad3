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
                    // Each entry is the four UTF-8 lines that Write puts out: the attribute as an
                    // int, the size, the last-modified time and the path.
                    length += Encoding.UTF8.GetByteCount(((int)parameter.Attribute).ToString() + parameter.FileSize.ToString() + parameter.LastModified.ToString()) + 3 * Environment.NewLine.Length;
                    // For example, the path "x" gives 1 byte and a newline.
                    length += Encoding.UTF8.GetByteCount(parameter.Path) + Environment.NewLine.Length;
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
                // then path. Read takes them four at a time.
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
        /// 共有メモリのテキスト(レスポンスボディ)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
                // When the header reports no body, nothing is added to the list.
                if (header.DataLength > 0)
                {
                    string[] lines = DecodeLines(buf);
                    int start = 0;

                    // The loop body always runs at least once, so a non-empty header needs a
                    // buffer holding at least one full entry.
                    do
                    {
                        AttributeType attribute = (AttributeType)int.Parse(lines[start]);
                        long filesize = long.Parse(lines[start + 1]);
                        DateTime lastModified = DateTime.Parse(lines[start + 2]);
                        string path = lines[start + 3];

                        RefreshResponseParameter parameter = new RefreshResponseParameter();
                        parameter.Attribute = attribute;
                        parameter.FileSize = filesize;
                        parameter.LastModified = lastModified;
                        parameter.Path = path;

                        // Entries are appended, so reading twice into the same instance duplicates
                        // them.
                        this.parameters.Add(parameter);
                        // The next entry starts four lines on. The loop ends at the empty line that
                        // the last newline leaves.
                        start += 4;
                    } while (start < lines.Length - 1);
                }
        }
    }
}
