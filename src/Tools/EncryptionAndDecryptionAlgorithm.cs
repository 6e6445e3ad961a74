/*
 * Extension methods that DES-encrypt a string to Base64 and turn it back. Both take the 8-byte key
 * from the first eight characters of the password and the IV from the first eight characters of
 * the same fixed string. Text encrypted with one password therefore decrypts with any password
 * that shares those eight characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Socket.Tools
{
    static class EncryptionAndDecryptionAlgorithm
    {
        /// <summary>
        /// 'abcdefghij' and 'abcdefgh' give the same key, and 'abc' gives a, b, c followed by five
        /// zero bytes because the char array starts zero-filled. Characters outside ASCII become
        /// '?' when encoded. A null password throws before the null cleartext check, and a null
        /// cleartext returns an empty string.
        /// </summary>
        public static string Encrypt(this string cleartext, string password)
        {
            string VectorPassword = "f0fefcdbec5f6dd3796ef5d4b971bb00";
            char[] keyPassword = new char[8];
            if (password.Length > 8)
            {
                password = password.Remove(8);
            }
            password.CopyTo(0, keyPassword, 0, password.Length);
            char[] vectorPassword = new char[8];
            if (VectorPassword.Length > 8)
            {
                VectorPassword = VectorPassword.Remove(8);
            }
            VectorPassword.CopyTo(0, vectorPassword, 0, VectorPassword.Length);
            if (cleartext == null) { return string.Empty; }
            //用这个类来实现加密算法
            SymmetricAlgorithm symmetricAlgorithm = new DESCryptoServiceProvider();
            symmetricAlgorithm.Key = Encoding.ASCII.GetBytes(keyPassword);
            symmetricAlgorithm.IV = Encoding.ASCII.GetBytes(vectorPassword);
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateEncryptor(), CryptoStreamMode.Write);
            StreamWriter streamWriter = new StreamWriter(cryptoStream);
            // The writer encodes as UTF-8 and must be disposed before memoryStream is read, so the
            // final padded block is flushed.
            streamWriter.Write(cleartext);
            streamWriter.Dispose();
            cryptoStream.Dispose();
            byte[] buffer = memoryStream.ToArray();
            memoryStream.Dispose();
            symmetricAlgorithm.Clear();
            // The ciphertext bytes are returned as Base64 text, the form Decrypt expects.
            return Convert.ToBase64String(buffer);
        }

        /// <summary>
        /// 解密字符串
        /// </summary>
        /// <param name="ciphertext">密文字符串</param>
        /// <param name="password">密钥密码</param>
        /// <returns>明文字符串</returns>
        public static string Decrypt(this string ciphertext, string password)
        {
            const string VectorPassword = "f0fefcdbec5f6dd3796ef5d4b971bb00";
            string Result = string.Empty;
            try
            {
                //算法的密钥和初始向量都必须是8位，超出长度则截取
                char[] keyPassword = new char[8];
                if (password.Length > 8)
                {
                    password = password.Remove(8);
                }
                password.CopyTo(0, keyPassword, 0, password.Length);
                char[] vectorPassword = new char[8];
                string VectorPasswordstr;
                if (VectorPassword.Length > 8)
                {
                    VectorPasswordstr = VectorPassword.Remove(8);
                }
                else
                {
                    VectorPasswordstr = VectorPassword;
                }
                VectorPasswordstr.CopyTo(0, vectorPassword, 0, VectorPasswordstr.Length);
                // A null ciphertext returns an empty string. A null password throws inside the try
                // and is reported the same way as a wrong key.
                if (ciphertext == null) { return Result; }
                //用这个类来实现加密算法
                SymmetricAlgorithm symmetricAlgorithm = new DESCryptoServiceProvider();
                symmetricAlgorithm.Key = Encoding.ASCII.GetBytes(keyPassword);
                symmetricAlgorithm.IV = Encoding.ASCII.GetBytes(vectorPassword);
                byte[] cipherbyte = Convert.FromBase64String(ciphertext);
                MemoryStream memoryStream = new MemoryStream(cipherbyte);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(), CryptoStreamMode.Read);
                StreamReader streamReader = new StreamReader(cryptoStream);
                Result = streamReader.ReadToEnd();
                streamReader.Dispose();
                cryptoStream.Dispose();
                memoryStream.Dispose();
                symmetricAlgorithm.Clear();
            }
            catch (Exception)
            {

                // Bad Base64, a wrong key that breaks the padding, or any other failure is thrown
                // again as this SystemException, and the original exception is dropped.
                throw new SystemException("密钥错误,数据包解密失败.");
            }

            return Result;
        }

    }

}
