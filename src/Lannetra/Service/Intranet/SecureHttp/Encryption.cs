/*
 * Holds one secure channel's keys: a fresh RSA key pair whose public half is handed out, and an
 * RC4-style symmetric cipher keyed by a secret that the client sends RSA-encrypted.
 * SetSymmetricKey must run before SymmetricEncrypt or SymmetricDecrypt, because it builds the
 * permutation both of them use. _copyS keeps the keyed starting permutation, and each encrypt or
 * decrypt call restores _s from it, so every message starts the keystream afresh. LastActiveTime
 * is set at creation and on each cipher call, so idle channels can be found.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Lannetra.Service.Intranet.SecureHttp
{
    internal class Encryption
    {
        private readonly RSACryptoServiceProvider _rsa;
        /// <summary>
        /// Working permutation of the values 0 to 255, mutated by every keystream step.
        /// </summary>
        private byte[] _s;
        /// <summary>
        /// The permutation as it stood right after key scheduling; SetSymmetricKey is the only
        /// method that writes it.
        /// </summary>
        private byte[] _copyS;

        internal Encryption(string token)
        {
            // The container name includes the channel token, so each channel gets its own key
            // pair; PersistKeyInCsp false lets the key be removed from the key store once the
            // provider is disposed.
            CspParameters cspParam = new CspParameters {KeyContainerName = "LannetraSecureHttp" + token};
            _rsa = new RSACryptoServiceProvider(cspParam) { PersistKeyInCsp = false };
            LastActiveTime = DateTime.Now;
        }

        internal DateTime LastActiveTime { get; set; }

        internal string PublicKeyModulus
        {
            get
            {
                string publicKeyCompleteInfo = _rsa.ToXmlString(false);
                // Takes the Base64 modulus from the public-key XML by cutting out the text between
                // the opening and closing Modulus tags.
                int indexStart = publicKeyCompleteInfo.IndexOf("<Modulus>", StringComparison.Ordinal) + "<Modulus>".Length;
                int indexEnd = publicKeyCompleteInfo.IndexOf("</Modulus>", indexStart, StringComparison.Ordinal);
                return publicKeyCompleteInfo.Substring(indexStart, indexEnd - indexStart);
            }
        }

        internal string PublicKeyExponent
        {
            get
            {
                string publicKeyCompleteInfo = _rsa.ToXmlString(false);
                // Same tag extraction as PublicKeyModulus, applied to the exponent.
                int indexStart = publicKeyCompleteInfo.IndexOf("<Exponent>", StringComparison.Ordinal) + "<Exponent>".Length;
                int indexEnd = publicKeyCompleteInfo.IndexOf("</Exponent>", indexStart, StringComparison.Ordinal);
                return publicKeyCompleteInfo.Substring(indexStart, indexEnd - indexStart);
            }
        }

        internal void SetSymmetricKey(string codedSymmetricKey)
        {
            byte[] codedBytes = Convert.FromBase64String(codedSymmetricKey);
            // Passing false selects PKCS#1 v1.5 padding rather than OAEP, so the client has to
            // encrypt the key with that padding.
            byte[] symmetricKey = _rsa.Decrypt(codedBytes, false);
            // The RSA provider is released as soon as the key is recovered, so the key pair serves
            // this single exchange.
            _rsa.Dispose();

            _s = new byte[256];
            _copyS = new byte[256];

            for (int i = 0; i < 256; i++)
            {
                _s[i] = (byte)i;
            }

            int j = 0;
            // Key scheduling swaps _s[i] with _s[j] while cycling through the key bytes; a 16-byte
            // key is reused every 16 positions, and an empty key makes the modulo throw
            // DivideByZeroException.
            for (int i = 0; i < 256; i++)
            {
                j = (j + _s[i] + symmetricKey[i % symmetricKey.Length]) % 256;
                byte temp = _s[i];
                _s[i] = _s[j];
                _s[j] = temp;
            }

            Array.Copy(_s, _copyS, 256);
        }

        internal string SymmetricEncrypt(string plainText)
        {
            Array.Copy(_copyS, _s, 256);
            LastActiveTime = DateTime.Now;
            List<byte> cipherBytes = new List<byte>();
            int i = 0;
            int j = 0;
            for (int x = 0; x < plainText.Length; x++)
            {
                int intchar = plainText[x];
                // Characters 1 to 255 cost one byte each. The character 0 and anything from 256 up
                // are escaped as a 0 byte, then the high byte, then the low byte: U+20AC becomes
                // 0, 32, 172 before the keystream is applied, and the character 0 becomes 0, 0, 0.
                if (intchar >= 256 || intchar == 0)
                {
                    CipherAppend(cipherBytes, 0, ref i, ref j);
                    CipherAppend(cipherBytes, intchar >> 8, ref i, ref j);
                }
                CipherAppend(cipherBytes, intchar, ref i, ref j);
            }
            return Convert.ToBase64String(cipherBytes.ToArray());
        }

        private void CipherAppend(List<byte> cipherBytes, int intchar, ref int i, ref int j)
        {
            // One keystream step: advance i, mix in j, swap the two entries, then take the output
            // byte at the index given by the sum of the swapped values.
            i = (i + 1) % 256;
            j = (j + _s[i]) % 256;
            byte temp = _s[i];
            _s[i] = _s[j];
            _s[j] = temp;
            int t = (_s[i] + _s[j]) % 256;
            // The cast keeps only the low 8 bits, which is how the third escape byte carries the
            // low byte of the character.
            cipherBytes.Add((byte)(_s[t] ^ intchar));
        }

        internal string SymmetricDecrypt(string cipherText)
        {
            Array.Copy(_copyS, _s, 256);
            LastActiveTime = DateTime.Now;
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            StringBuilder sb = new StringBuilder();

            int i = 0;
            int j = 0;
            for (int x = 0; x < cipherBytes.Length; x++)
            {
                int intChar = GetIntChar(cipherBytes, x, ref i, ref j);
                // A decrypted 0 marks the three-byte escape, so the next two bytes are read as
                // high and low and combined; for example 32 and 172 give 8364.
                if (intChar == 0)
                {
                    x++;
                    int h = GetIntChar(cipherBytes, x, ref i, ref j);
                    x++;
                    int l = GetIntChar(cipherBytes, x, ref i, ref j);
                    intChar = h * 256 + l;
                }
                sb.Append((char)intChar);
            }
            return sb.ToString();
        }

        private int GetIntChar(byte[] cipherBytes, int x, ref int i, ref int j)
        {
            // Same step as CipherAppend; decryption stays in step with encryption because both
            // start from _copyS and use one step per byte.
            i = (i + 1) % 256;
            j = (j + _s[i]) % 256;
            byte temp = _s[i];
            _s[i] = _s[j];
            _s[j] = temp;
            int t = (_s[i] + _s[j]) % 256;
            return _s[t] ^ cipherBytes[x];
        }
    }
}
