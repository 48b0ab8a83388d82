/*
 * Encoding and hashing helpers. File contents are XORed with a 16-byte MD5 key derived from the
 * lowercased file name, so the same routine encodes on write and decodes on read. Short strings
 * use a length-dependent XOR mask plus hex text. GetHashMD5 salts MD5 hashes with a device string
 * built once in the static constructor.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace zalnotor.Utils
{
    internal static class Security
    {
        /// <summary>
        /// A fixed prefix plus the Wi-Fi MAC address. If reading the address fails, only the prefix
        /// remains.
        /// </summary>
        internal static readonly string strMachine = string.Empty;

        //static constructor
        static Security()
        {
            strMachine = GetDeviceInfoId();
        }

        internal static void XORBuffer(Byte[] buf, Byte[] clave, int pos = 0)
        {
            XORBuffer(buf, clave, pos, buf.Length);
        }

        /// <summary>
        /// The key index is offset by pos while buf is indexed from 0. A chunk read from file
        /// offset pos therefore gets the same key bytes as whole-file decoding would give it: with
        /// a 16-byte key and pos 20, buf[0] uses key[4].
        /// </summary>
        internal static void XORBuffer(Byte[] buf, Byte[] clave, int pos, int len)
        {
            int clavLen = clave.Length;
            for (int j = 0; j < len; j++)
            {
                Byte val1 = clave[(pos + j) % clavLen];
                buf[j] = (byte)(buf[j] ^ val1);
            }
        }

        private static void XORBuffer(Byte[] buf, string filename)
        {
            Byte[] clave = GetEncryptKey(filename);
            XORBuffer(buf, clave, 0);
        }

        /// <summary>
        /// Only the lowercased file name, not its folder, feeds the MD5 hash. Equal names in
        /// different folders share a key, and a change of letter case keeps the same key.
        /// </summary>
        internal static Byte[] GetEncryptKey(string fname)
        {
            fname = Path.GetFileName(fname).ToLower();
            HashAlgorithm md5Hash = MD5.Create();
            return md5Hash.ComputeHash(Encoding.UTF8.GetBytes(fname + "_cae_content"));
        }

        internal static void WriteEncryptedBytes(string path, Byte[] buffer)
        {
            // Encodes a copy so the caller's buffer stays in plain form.
            Byte[] xorBuf = (Byte[])buffer.Clone();
            XORBuffer(xorBuf, path);
            File.WriteAllBytes(path, xorBuf);
        }

        internal static Byte[] ReadEncryptedBytes(string path)
        {
            Byte[] buffer = File.ReadAllBytes(path);
            XORBuffer(buffer, path);
            return buffer;
        }

        /// <summary>
        /// Reads len bytes from offset pos and decodes them with the key phase that matches that
        /// offset.
        /// </summary>
        internal static Byte[] ReadEncryptedBytes(string path, int pos, int len)
        {
            Byte[] buffer = new Byte[len];
            FileStream fs = File.OpenRead(path);
            fs.Position = pos;
            fs.Read(buffer, 0, len);
            fs.Close();

            XORBuffer(buffer, GetEncryptKey(path), pos);
            return buffer;
        }

        /// <summary>
        /// Each output element is the input XORed with a byte mask that depends on the total length
        /// m and the index i. Applying the method twice to data of the same length restores it. The
        /// string overload keeps only the low 8 bits of each char.
        /// </summary>
        internal static byte[] EncryptDecrypt(string buffer)
        {
            int m = buffer.Length;
            byte[] enc = new byte[m];
            for (int i = 0; i < m; i++)
                enc[i] = (byte)(buffer[i] ^ (byte)(286331153u * (uint)(m + i + 1)));
            return enc;
        }

        internal static byte[] EncryptDecrypt(byte[] buffer)
        {
            int m = buffer.Length;
            byte[] enc = new byte[m];
            for (int i = 0; i < m; i++)
                enc[i] = (byte)(buffer[i] ^ (byte)(286331153u * (uint)(m + i + 1)));
            return enc;
        }

        internal static string Hexadecimar(byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in buffer)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for odd-length input. A non-hex pair throws from Convert.ToByte, which
        /// accepts the 0X prefix added here.
        /// </summary>
        internal static byte[] Deshexadecimar(string buffer)
        {
            int p;
            int n = buffer.Length / 2;

            if (2 * n != buffer.Length)
                return null;

            byte[] buf = new byte[n];

            for (int i = 0; i < n; i++)
            {
                p = 2 * i;
                buf[i] = Convert.ToByte("0X" + buffer[p] + buffer[p + 1], 16);
            }
            return buf;
        }

        internal static string EncryptAndHex(string buffer)
        {
            if (string.IsNullOrEmpty(buffer)) return string.Empty;

            byte[] bytesEncoded = EncryptDecrypt(Encoding.UTF8.GetBytes(buffer));
            if (bytesEncoded == null) return string.Empty;

            return Security.Hexadecimar(bytesEncoded);
        }

        /// <summary>
        /// Reverses EncryptAndHex: hex to bytes, XOR, then UTF-8. Empty or odd-length input gives
        /// an empty string.
        /// </summary>
        internal static string DecryptAndDeHex(string buffer)
        {
            if (string.IsNullOrEmpty(buffer)) return string.Empty;

            byte[] bytesDecoded = Deshexadecimar(buffer);
            if (bytesDecoded == null) return string.Empty;

            byte[] bytesDecrypt = EncryptDecrypt(bytesDecoded);
            return Encoding.UTF8.GetString(bytesDecrypt, 0, bytesDecoded.Length);
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the string's UTF-8 bytes.
        /// </summary>
        internal static string ComputeMD5(string str)
        {
            UTF8Encoding objUTF8 = new UTF8Encoding();
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            byte[] bs = x.ComputeHash(objUTF8.GetBytes(str));
            StringBuilder s = new StringBuilder();
            foreach (byte b in bs)
            {
                s.Append(b.ToString("x2"));
            }
            return s.ToString();
        }

        internal static string GetDeviceInfoId()
        {
            string deviceInfo = "cae.zalnotor;";

            try
            {
                var manager = (Android.Net.Wifi.WifiManager)Android.App.Application.Context.GetSystemService("wifi");
                deviceInfo += manager.ConnectionInfo.MacAddress;

            }
            catch
            {
            }

            return deviceInfo;
        }

        /// <summary>
        /// Salting with the device string and a bar makes the same input hash differently on
        /// another device.
        /// </summary>
        internal static string GetHashMD5(string str)
        {
            return Security.ComputeMD5(strMachine + "|" + str);
        }

    }
} //namespace
