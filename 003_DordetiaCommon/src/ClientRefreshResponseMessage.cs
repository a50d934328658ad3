using System;
using System.IO.MemoryMappedFiles;

namespace DordetiaCommon
{
    /// <summary>
    /// [クラスの説明]
    /// 再読み込みレスポンスメッセージです
    /// </summary>
    public class ClientRefreshResponseMessage :
    DordetiaMessageResponseBodyBase
    {
        /// <summary>
        /// DataNum プロパティ
        /// </summary>
        /// <remarks>
        /// 送信するデータ数を取得します。
        /// </remarks>
        public override int DataNum
        {
            // This response has no body, so DataNum, DataLength, Write and Read all do nothing.
            get { return 0; }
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
                return 0;
            }
        }
        
        /// <summary>
        /// ClientRefreshResponseMessage クラス デフォルト コンストラクタです
        /// </summary>
        /// <remarks>
        /// 各プロパティをデフォルト値で初期化し、DordetiaMessageResponseBodyBase.ClientRefreshResponseMessageを初期化します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.ClientRefreshResponseMessage()"/>
        public ClientRefreshResponseMessage()
            : base()
        {
        }


        /// <summary>
        /// ClientRefreshResponseMessage クラスのコンストラクタです
        /// </summary>
        /// <param name="header">
        /// レスポンスメッセージのヘッダー情報
        /// </param>
        /// <remarks>
        /// 各プロパティを引数の値で初期化し、ベースクラスの同名コンストラクタを呼び出します。
        /// </remarks>
        /// <seealso cref="DordetiaMessageResponseBodyBase.ClientRefreshResponseMessage"/>
        public ClientRefreshResponseMessage(DordetiaMessageHeaderBase header)
            : base(header)
        {
        }


       
        /// <summary>
        /// Write メソッド
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <remarks>
        /// レスポンスボディのデータはありません。
        /// </remarks>
        public override void Write(Guid guid)
        {
        }


        /// <summary>
        /// Read メソッド
        /// </summary>
        /// <param name="buf">Bodyから読まれたデータ</param>
        /// <remarks>
        /// レスポンスボディのデータはありません。
        /// </remarks>
        public override void Read(byte[] buf)
        {
        }
    }
}
