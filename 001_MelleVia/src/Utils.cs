/*
 * Shared helpers for decrypting stored strings, finding the current user and executable folder,
 * formatting sizes and exception chains, and converting between account names and IDs.
 * DecryptRijndael depends on GenerateKey rebuilding the same key and IV from fixed constants on
 * every call, so only data encrypted with those values decrypts. The other helpers keep no state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using log4net;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Dynamic;

namespace MelleVia
{
    /// <summary>
    /// 【 Utilsクラス 】
    /// 処理内容 :共通メソッドをもつユーティリティークラス
    /// </summary>
    public static class Utils
    {

        #region メンバ変数

        /// <summary>
        /// pw暗号化アルゴリズム用key(固定値) 
        /// </summary>
        private const string ENCPASSWORD = "ENC_PASSWORD_PLACEHOLDER";
        
        /// <summary>
        /// pw暗号化アルゴリズム用salt(固定値) 
        /// </summary>
        private const string SALTPASSWORD = "SALT_PASSWORD_PLACEHOLDER";

        #endregion

        #region 関数

        /// <summary>
        /// Rijndael（AES）アルゴリズムを使った復号化
        /// </summary>
        /// <param name="str">復号化対象文字列</param>
        /// <returns>復号化した文字列</returns>
        public static string DecryptRijndael(string str)
        {
            // Base64デコード
            byte[] src = Convert.FromBase64String(str);
            // Default RijndaelManaged settings apply: 256-bit key, 128-bit block, CBC with PKCS7
            // padding, so GenerateKey returns 32 key bytes and 16 IV bytes.
            RijndaelManaged rijndael = new RijndaelManaged();

            // キー長、ブロック長
            int keySize = rijndael.KeySize;
            int blockSize = rijndael.BlockSize;

            // IVとキーを取得
            byte[] key;
            byte[] iv;
            GenerateKey(keySize, blockSize, out key, out iv);

            // 復号化
            rijndael.Key = key;
            rijndael.IV = iv;
            ICryptoTransform decryptor = rijndael.CreateDecryptor();
            // The whole buffer is decrypted and unpadded at once; input that is not Base64 or
            // fails unpadding under this key throws rather than returning.
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(src, 0, src.Length));
        }

        /// <summary>
        /// パスワードより必要なキー長、ブロック長のキー（IV）を生成
        /// </summary>
        /// <param name="keySize">キー長</param>
        /// <param name="blockSize">ブロック長</param>
        /// <param name="key">生成されたキー</param>
        /// <param name="iv">生成されたIV</param>
        public static void GenerateKey(int keySize, int blockSize, out byte[] key, out byte[] iv)
        {
            byte[] salt = Encoding.UTF8.GetBytes(SALTPASSWORD);

            // キーを生成
            Rfc2898DeriveBytes genKey = new Rfc2898DeriveBytes(ENCPASSWORD, salt);
            genKey.IterationCount = 5;
            // Bit sizes are divided by 8 for bytes. Key and IV come one after another from the
            // same derived stream, so reordering these calls or changing the iteration count
            // changes both and breaks existing ciphertext.
            key = genKey.GetBytes(keySize / 8);
            iv = genKey.GetBytes(blockSize / 8);
        }

        /// <summary>
        /// windowsログインユーザーのSIDを取得します
        /// </summary>
        /// <returns>SID文字列  取得失敗時はnull</returns>
        public static string GetLogonUserSid()
        {
            try
            {
                var cid = WindowsIdentity.GetCurrent();
                return cid.User.ToString();
            }
            catch (NotImplementedException)
            {
                // Mono には SID がないので、ユーザー名で代える
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                // Any other failure yields null, so callers must handle a missing SID.
                return null;
            }
        }

        /// <summary>
        /// 実行中のexeファイルのあるディレクトリを取得します
        /// </summary>
        /// <returns>ディレクトリパス</returns>
        public static string GetAppDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// バッファ容量をbyte単位からKB単位にコンバートする
        /// </summary>
        /// <param name="size">容量</param>
        /// <returns>容量(KB)</returns>
        public static long ConvertKB(long size)
        {
            // 0KBは0KB
            if (size == 0)
            {
                return 0;
            }

            // 1KB未満は1KBへ切り上げ
            if (0 < size && size < 1024)
            {
                // 1 to 1023 bytes report 1, so a non-empty buffer never shows 0. Larger sizes
                // truncate (1500 gives 1, 2048 gives 2), and negatives fall through, so -500 gives
                // 0.
                return 1;
            }

            // 整数Byte→KB変換
            return (long)(size / 1024);
        }

        /// <summary>
        /// ネストした例外のメッセージを取得する
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>例外メッセージ</returns>
        public static string GetExceptionMessage(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Messages run from outermost to innermost, one per line; a null argument gives an
            // empty string.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                sb.AppendLine(current.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// アカウント情報からアカウント名を作成する
        /// </summary>
        public static string GetAccountName(Account account)
        {
            if (account.IsOtgCollaborate)
            {
                // Entity ID D123456 with ID user01 gives D123456(user01).
                return account.OtgSpEntityId + "(" + account.ID + ")";
            }
            else
            {
                return account.ID;
            }
        }

        /// <summary>
        /// アカウント名からアカウントIDを取得する
        /// </summary>
        public static string GetAccountID(string accountName)
        {
            // Strips a leading D, six digits and an opening parenthesis, then a trailing closing
            // parenthesis: D123456(user01) gives user01. This reverses GetAccountName only when
            // the entity ID has that form.
            return Regex.Replace(Regex.Replace(accountName, @"^D[0-9]{6}\(", string.Empty), @"\)$", string.Empty);
        }

        #endregion
    }
}
