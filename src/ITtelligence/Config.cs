/*
 * Reads named settings from the application's config file. A value can optionally be decrypted
 * with a passphrase and optionally parsed as an integer before it is returned.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace ITtelligence
{
    public static class Config
    {
        public enum ConfigValueType
        {
            String,
            Integer
        }

        public static object GetValue(string name, object defaultValue, ConfigValueType valueType, string encryptionKey)
        {
            string value = ConfigurationManager.AppSettings[name];
            // A missing or empty setting returns the default as is, without decrypting or parsing
            // it.
            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            if (!String.IsNullOrEmpty(encryptionKey))
            {
                value = Decrypt(value, encryptionKey);
            }

            if (valueType == ConfigValueType.Integer)
            {
                // Throws if the decrypted or plain text is not a valid integer.
                return Int32.Parse(value);
            }
            return value;
        }

        //Base64 of "Salted__", an 8-byte salt and the AES-256-CBC cipher text, as "openssl enc -aes-256-cbc -pbkdf2 -a -A" writes it
        private static string Decrypt(string encryptedValue, string encryptionKey)
        {
            byte[] data = Convert.FromBase64String(encryptedValue);
            // Bytes 8–15 are the salt. PBKDF2 produces 48 bytes: the first 32 are the AES key and
            // the last 16 are the IV.
            byte[] keyAndIV = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(encryptionKey), data[8..16], 10000, HashAlgorithmName.SHA256, 48);

            using (Aes aes = Aes.Create())
            {
                aes.Key = keyAndIV[..32];
                // The cipher text starts after the 16-byte header. DecryptCbc removes PKCS7
                // padding by default.
                return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], keyAndIV[32..]));
            }
        }
    }
}
