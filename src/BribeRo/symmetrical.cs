/*
 * Encrypts and decrypts text with DES under a string key, giving and taking Base64 text. Both
 * directions derive the key and the IV in the same way from the UTF-8 bytes of the key string
 * through ResizeBytesArray. So DecryptString only recovers text that EncryptString produced with
 * the same key string. Encryption writes UTF-8 bytes through a CryptoStream into memory, and
 * decryption reads the Base64-decoded bytes back through a CryptoStream as UTF-8 text.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;



namespace BribeRo
{
    class Symmetrical
    {
        public static string EncryptString(string str, string key)
        {
            // 文字列をbyte型配列に変換する
            byte[] strBytes = Encoding.UTF8.GetBytes(str);

            // DESCryptoServiceProviderオブジェクトの作成
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            // 共有鍵を設定する(8byteのキー)
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            // The key and the IV come from the same key bytes, and both are sized to the
            // provider's own lengths, which are 8 bytes each for DES.
            des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
            des.IV  = ResizeBytesArray(keyBytes, des.IV.Length);

            // 暗号化
            MemoryStream ms = new MemoryStream();
            ICryptoTransform encryptor = des.CreateEncryptor();
            CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write);
            cs.Write(strBytes, 0, strBytes.Length);
            // FlushFinalBlock writes the padded last block, so it must run before ms.ToArray or
            // the output would lack its final block.
            cs.FlushFinalBlock();
            byte[] encrypted = ms.ToArray();
            cs.Close();
            ms.Close();

            // Base64で文字列に変換
            return System.Convert.ToBase64String(encrypted);
        }

        public static string DecryptString(string str, string key)
        {
            // DESCryptoServiceProviderオブジェクトの作成
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            // 共有鍵を設定する
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            des.Key = ResizeBytesArray(keyBytes, des.Key.Length);
            des.IV  = ResizeBytesArray(keyBytes, des.IV.Length);
            
            // 復号化
            byte[] encrypted = System.Convert.FromBase64String(str);
            // The decrypted output must be UTF-8 text with valid padding, and a wrong key or
            // altered input usually makes the read throw.
            MemoryStream ms = new MemoryStream(encrypted);
            ICryptoTransform decryptor = des.CreateDecryptor();
            CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            StreamReader reader = new StreamReader(cs, System.Text.Encoding.UTF8);
            string decrypted = reader.ReadToEnd();
            reader.Close();
            cs.Close();
            ms.Close();

            // 文字列を返す
            return decrypted;
        }

        /// <summary>
        /// Fits bytes to exactly newSize bytes. Shorter or equal input is copied and the rest stays
        /// zero. Longer input is folded by XORing byte i into position i mod newSize. For example,
        /// 10 key bytes into 8 give positions 0 and 1 as b0^b8 and b1^b9, with the others
        /// unchanged.
        /// </summary>
        private static byte[] ResizeBytesArray(byte[] bytes, int newSize)
        {
            byte[] newBytes = new byte[newSize];

            // XOR
            if (bytes.Length <= newSize)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[i] = bytes[i];
                }
            }
            else
            {
                int j = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    newBytes[j++] ^= bytes[i];
                    if (j >= newBytes.Length)
                        j = 0;
                }
            }

            return newBytes;
        }
    }
}
