using System;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 文書のダイレクトダウンロード要求のレスポンスメッセージクラス
    /// </summary>
    public class DirectDownloadResponseMessage : DordetiaMessageResponseBodyBase
    {
        /// <summary>
        ///  ファイルサイズを取得、設定します
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            get { return 1; }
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
                // The body is a single line holding the file size as decimal text.
                return 0
                    + System.Text.Encoding.UTF8.GetByteCount(Size.ToString()) + Environment.NewLine.Length;
            }
        }

        /// <summary>
        /// DirectDownloadResponseMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageResponseBodyBase.DirectDownloadResponseMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.DirectDownloadResponseMessage()"/>
        public DirectDownloadResponseMessage()
            : base()
        {
        }

        /// <summary>
        /// DirectDownloadResponseMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// レスポンスメッセージのヘッダー情報
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.DirectDownloadResponseMessage"/>
        public DirectDownloadResponseMessage(
            DordetiaMessageHeaderBase header)
            : base(header)
        {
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
            // The map is named by the GUID string. The size is written as decimal text, which Read
            // parses back.
            using (var fileStream = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(guid.ToString(), 1000).CreateViewStream())
            using (var writer = new System.IO.StreamWriter(fileStream))
            {
                writer.WriteLine(Size);
            }
        }


        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyに書き込まれたデータ</param>
        /// <remarks>
        /// 数バイトデータ(レスポンスBody)を本クラスのメンバーに設定します。
        /// </remarks>
        public override void Read(byte[] buf)
        {
            if (this.header.DataLength > 0)
            {
                // The size is the first UTF-8 line that Write puts out.
                Size = long.Parse(DecodeLines(buf)[0]);
            }
            
        }
    }
}
