using Siemens.TiaPortal.OpennessContracts;
using Siemens.TiaPortal.OpennessContracts.Models.Serialization.UmcUmacConfig;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Siemens.TiaPortal.OpennessApi21_1.Implementations
{
    public static class CryptoHelper
    {
        /// <summary>
        /// Generates a random, Base64-encoded salt for password derivation.
        /// </summary>
        /// <remarks>
        /// Use a different salt for each encrypted value. Store the salt next to the ciphertext.
        /// </remarks>
        private static string GenerateSaltAsBase64(int size = 32)
        {
            byte[] saltBytes = new byte[size];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(saltBytes);
            }
            return Convert.ToBase64String(saltBytes);
        }

        /// <summary>
        /// Derives a strong cryptographic key from a secret + salt using PBKDF2.
        /// </summary>
        /// <remarks>
        /// PBKDF2 makes brute-force costly by applying many iterations.
        /// </remarks>
        private static byte[] DeriveKey(string secret, byte[] salt, int keySize = 32)
        {
            // Decrypt recomputes the key here, so the 10000 iterations, the SHA-1 default of this
            // constructor and the key size must not change. Otherwise existing encrypted files can
            // no longer be decrypted.
            using (var pbkdf2 = new Rfc2898DeriveBytes(secret, salt, 10000))
            {
                return pbkdf2.GetBytes(keySize);
            }
        }

        /// <summary>
        /// Generates a new HMACSHA256 hash of the secret using the given salt.
        /// </summary>
        /// <remarks>
        /// Returns a Base64 encoded string containing only the hash
        /// Use the returned Base64 string as: hashedSecret
        /// </remarks>
        public static string HashSecret(string secret, string salt64)
        {
            var salt = Convert.FromBase64String(salt64);
            var secretBytes = Encoding.UTF8.GetBytes(secret);
            // The salt bytes serve as the HMAC key rather than being appended to the secret.
            using (var hmac = new HMACSHA256(salt))
            {
                var hashBytes = hmac.ComputeHash(secretBytes);
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// Encrypts the following fields...
        /// ...ProjectProtectorPassword
        /// ...UmcServerPassword
        /// ...ImportConfig.ProjectUsers.Value.Password
        /// ...with persisted AES IV
        /// </summary>
        /// <remarks>
        /// Creates a new UmcUmacConfiguration_encrypted.json file in the same directory.
        /// File can be used with "EncryptionSettings" in RunOptions
        /// <br/>
        /// "EncryptionSettings": {
        ///   "EncryptionSecret": "MyStrongPass123!",
        ///   "ConfigFile": "UMC_UMAC_Config_encrypted.json"
        /// }
        /// </remarks>
        public static string EncryptConfig(string umacConfigFilePath, string secret)
        {
            try
            {
                // read the default file
                var config = BasicHelper.ReadJson<UmcUmacConfiguration>(umacConfigFilePath);

                // add the hashed secret
                config.EncryptionConfiguration = new EncryptionConfiguration();
                config.EncryptionConfiguration.Salt = GenerateSaltAsBase64(32);
                // The salt is 32 bytes (44 Base64 characters). The IV is 16 bytes (24 characters),
                // which is the AES block size and the only IV length Aes accepts.
                config.EncryptionConfiguration.InitializationVector = GenerateSaltAsBase64(16);
                config.EncryptionConfiguration.HashedSecret = HashSecret(secret, config.EncryptionConfiguration.Salt);

                // replace the secrets with the encrypted secrets
                if (!string.IsNullOrEmpty(config.GeneralSettings.ProjectProtectorPassword))
                {
                    // One salt and one IV are stored per file, so every field in the file is
                    // encrypted with the same key and IV. Decrypt needs that same pair for each
                    // field.
                    config.GeneralSettings.ProjectProtectorPassword = EncryptPassword(config.GeneralSettings.ProjectProtectorPassword, secret, config.EncryptionConfiguration.Salt, config.EncryptionConfiguration.InitializationVector);
                }
                if (!string.IsNullOrEmpty(config.GeneralSettings.UmcServerPassword))
                {
                    config.GeneralSettings.UmcServerPassword = EncryptPassword(config.GeneralSettings.UmcServerPassword, secret, config.EncryptionConfiguration.Salt, config.EncryptionConfiguration.InitializationVector);
                }
                // User passwords are encrypted even when empty or null. Such a value becomes a
                // single 16-byte padding block, which Decrypt turns back into an empty string.
                foreach (KeyValuePair<string, ImportConfigDefinition.ProjectUserDefinition> kv in config.ImportConfig.ProjectUsers)
                {
                    // Setting a property on the value does not modify the dictionary, so the
                    // foreach stays valid.
                    kv.Value.Password = EncryptPassword(kv.Value.Password, secret, config.EncryptionConfiguration.Salt, config.EncryptionConfiguration.InitializationVector);
                }

                // write a new file with the encrypted secrets
                var configFileInfo = new FileInfo(umacConfigFilePath);
                // For example, "dir/Config.json" becomes "dir/Config_encrypted.json".
                var newConfigFile = Path.Combine(configFileInfo.DirectoryName, Path.GetFileNameWithoutExtension(configFileInfo.Name) + "_encrypted" + configFileInfo.Extension);
                BasicHelper.WriteJson(newConfigFile, config);

                return newConfigFile;
            }
            catch (Exception ex) when (ex is Siemens.Engineering.EngineeringException || ex is Siemens.Engineering.NonRecoverableException)
            {
                throw new OpennessAccessException(ex.Message?.Trim());
            }
        }

        /// <summary>
        /// Encrypts a plain-text string using AES-256 with a password + salt, returning the result as a Base64 string.
        /// </summary>
        /// <remarks>
        /// Use with UmcUmacConfiguration - password encryption
        /// </remarks>
        private static string EncryptPassword(string plainText, string secret, string salt64, string iv64)
        {
            byte[] salt = Convert.FromBase64String(salt64);
            byte[] iv = Convert.FromBase64String(iv64);

            // derive key from the secret and salt
            var key = DeriveKey(secret, salt);

            using (var aes = Aes.Create())
            {
                // Aes.Create defaults to CBC mode with PKCS7 padding. Decrypt relies on the same
                // defaults.
                aes.Key = key;
                aes.IV = iv;

                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                using (var ms = new MemoryStream())
                {
                    // The inner writer and crypto stream must be disposed before ms.ToArray(),
                    // because disposing flushes the final PKCS7-padded block. Reading earlier
                    // would return truncated ciphertext.
                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }

                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts an AES string and returns the result as a plain-text string.
        /// </summary>
        /// <remarks>
        /// Use with UmcUmacConfiguration - password decryption
        /// </remarks>
        public static string Decrypt(string salt64, string iv64, string secret, string cipherText64)
        {
            byte[] salt = Convert.FromBase64String(salt64);
            byte[] iv = Convert.FromBase64String(iv64);
            byte[] cipherBytes = Convert.FromBase64String(cipherText64);

            // derive key from the secret and salt
            var key = DeriveKey(secret, salt);

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var ms = new MemoryStream(cipherBytes))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    // A wrong secret usually fails the padding check with a
                    // CryptographicException, but it can occasionally yield garbage text instead.
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
