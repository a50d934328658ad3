/*
 * Holds shared helpers. IsUserApiErrorContent tells whether a string is a JSON object with a
 * top-level common property, and UserAPIRequestBase uses it to choose how to wrap a failed call's
 * body. DecryptRijndael decodes Base64 and decrypts with Rijndael, using a key and IV that
 * GenerateKey derives with Rfc2898DeriveBytes from the two constants. The same inputs therefore
 * always give the same key and IV.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using Newtonsoft.Json.Linq;

namespace migrate
{
    public static class Utils
    {
        private const string ENCPASSWORD = "ENCRYPTION_PASSWORD_PLACEHOLDER";
        private const string SALTPASSWORD = "SALT_PLACEHOLDER";

        /// <summary>
        /// エラーレスポンスの文字列か判定する
        /// </summary>
        /// <param name="content">JSON文字列</param>
        /// <returns>bool判定</returns>
        public static bool IsUserApiErrorContent(string content)
        {
            bool isErrorContent = false;
            try
            {
                // Invalid JSON, a non-object top level such as an array, or null input all throw
                // and give false.
                JObject jobj = JObject.Parse(content);
                JToken jt = (JToken)jobj["common"];
                if (jt == null)
                {
                    isErrorContent = false;
                }
                else
                {
                    isErrorContent = true;
                }
            }
            catch (Exception)
            {
                isErrorContent = false;
            }
            return isErrorContent;
        }

        public static string DecryptRijndael(string str)
        {
            // Base64形式の文字列からバイト配列に戻す
            byte[] bytesStr = Convert.FromBase64String(str);

            // RijndaelManagedオブジェクトを作成
            RijndaelManaged rijndael = new RijndaelManaged();

            // 共有鍵と初期化ベクトルを生成する
            byte[] key, iv;
            // RijndaelManaged defaults to a 256-bit key and a 128-bit block, so this asks for 32
            // and 16 bytes and decrypts in the default CBC mode with PKCS7 padding.
            GenerateKey(rijndael.KeySize, rijndael.BlockSize, out key, out iv);
            rijndael.Key = key;
            rijndael.IV = iv;

            // 復号器を作成する
            ICryptoTransform decryptor = rijndael.CreateDecryptor();

            // バイト配列を復号し、文字列に戻す
            return Encoding.UTF8.GetString(
                decryptor.TransformFinalBlock(bytesStr, 0, bytesStr.Length));
        }

        /// <summary>
        /// 共有鍵と初期化ベクトルを生成する
        /// </summary>
        /// <param name="keySize">鍵のビット長</param>
        /// <param name="blockSize">ブロックのビット長</param>
        /// <param name="key">鍵が格納されるバイト配列</param>
        /// <param name="iv">初期化ベクトルが格納されるバイト配列</param>
        public static void GenerateKey(int keySize, int blockSize, out byte[] key, out byte[] iv)
        {
            // 文字列をバイト配列に変換
            byte[] bytesSalt = Encoding.UTF8.GetBytes(SALTPASSWORD);

            // Rfc2898DeriveBytesオブジェクトを作成する
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(ENCPASSWORD, bytesSalt);

            // 反復処理回数を指定する デフォルトで1000回
            deriveBytes.IterationCount = 5;

            // 共有鍵と初期化ベクトルを生成する
            key = deriveBytes.GetBytes(keySize / 8);
            // The IV is the bytes that follow the key in the same derived sequence, for example
            // bytes 33 to 48 after a 32-byte key, so swapping these two calls changes both values.
            iv = deriveBytes.GetBytes(blockSize / 8);
        }

    }
}
