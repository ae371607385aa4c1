/*
 * Provides static helpers for Triple DES and AES (Rijndael) encryption, RSA key storage, wrapping
 * and signing, hashing, UTF-8 and Base64 conversion, and GZip compression. A symmetric cipher is
 * either generated at random or derived from a passphrase through SHA-256. Its IV and key can be
 * packed into one block and sealed with RSA. An RSA key is serialized as UTF-8 XML, optionally
 * encrypted with a symmetric cipher, then Base64 encoded and written to a file as a single line
 * that the Load overloads read back. The class has no fields, so calls share only the cipher and
 * key objects the caller passes in.
 */
namespace MelleRix.RenneDor.Extensions {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;

    public class CryptoHelper {

        #region Tripple-DES Settings

        /// <summary>
        ///  Decrypt data block with DES cipher.
        /// </summary>
        public static byte[] DesDecryptData( TripleDES des, byte[] dataBlock ) {
            // TransformFinalBlock handles the whole buffer in one call, including padding removal,
            // so dataBlock must be the complete ciphertext from an encryptor with the same Key,
            // IV, mode and padding; a wrong key or truncated input usually throws
            // CryptographicException, which is not caught here.
            using ( var decryptor = des.CreateDecryptor() ) {
                return decryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length );
            }
        }

        public static string DesDecryptData( string keyString, byte[] dataBlock ) {
            // Key and IV both come from the passphrase, so this only reverses DesEncryptData or
            // DesEncryptDataToBase64 called with the same passphrase; the plaintext bytes are read
            // back as UTF-8.
            var DES = DesGenerateKey( keyString );
            return BytesToString( DesDecryptData( DES, dataBlock ) );
        }
        public static byte[] DesDecryptData( TripleDES des, string cipherText ) {
            // Takes the Base64 text produced by DesEncryptDataToBase64; malformed Base64 throws
            // FormatException before any decryption runs.
            return DesDecryptData( des, Convert.FromBase64String( cipherText ) );
        }

        public static string DesDecryptData( string keyString, string cipherText ) {
            var DES = DesGenerateKey( keyString );
            return BytesToString( DesDecryptData( DES, Convert.FromBase64String( cipherText ) ) );
        }

        /// <summary>
        /// RSA decrypt a DES key.
        /// </summary>
        /// <param name="data">DES key are put in a 32-byte in following order: IV[0..7], Key[8..31]</param>
        public static TripleDES DesDecryptKeyWithRsa( string data, RSACryptoServiceProvider rsaKey ) {
            TripleDES des = null;
            // Base64 decoding sits outside the try block, so a malformed string throws
            // FormatException to the caller instead of producing null.
            byte[] encData = Convert.FromBase64String( data );
            byte[] IV = new byte[ 8 ];
            byte[] key = new byte[ 24 ];
            // Decrypt
            try {
                // Passing false selects PKCS#1 v1.5 padding, matching DesEncryptKeyWithRsa, and
                // decrypting needs the private half of the RSA key.
                var decKey = rsaKey.Decrypt( encData, false );
                des = new TripleDESCryptoServiceProvider();
                // A decrypted block shorter than 32 bytes makes Array.Copy throw
                // ArgumentException, which the catch below does not handle.
                Array.Copy( decKey, 0, IV, 0, 8 );
                Array.Copy( decKey, 8, key, 0, 24 );
                des.IV = IV;
                des.Key = key;
            }
            catch ( CryptographicException ) {
                // A wrong RSA key or damaged data gives null here, so callers must check the
                // result before using it as a cipher.
                return null;
            }
            return des;
        }

        public static byte[] DesEncryptData( TripleDES des, byte[] dataBlock ) {
            // With the default PKCS7 padding and 8-byte blocks, output grows to the next multiple
            // of 8 and padding is always added: 13 plain bytes give 16 encrypted bytes, and 16
            // give 24.
            using ( var encryptor = des.CreateEncryptor() ) {
                return encryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length );
            }
        }

        public static byte[] DesEncryptData( string keyString, string plainText ) {
            // The same passphrase derives the same key and IV on each call, so
            // DesDecryptData(keyString, bytes) with that passphrase restores the UTF-8 text.
            var DES = DesGenerateKey( keyString );
            return DesEncryptData( DES, StringToBytes( plainText ) );
        }

        public static string DesEncryptDataToBase64( TripleDES des, byte[] dataBlock ) {
            using ( var encryptor = des.CreateEncryptor() ) {
                // This Base64 form is what DesDecryptData(TripleDES, string) and
                // RsaDecryptKeyWithDes(TripleDES, string) accept.
                return Convert.ToBase64String( encryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length ) );
            }
        }

        public static string DesEncryptDataToBase64( string keyString, string plainText ) {
            var DES = DesGenerateKey( keyString );
            return DesEncryptDataToBase64( DES, StringToBytes( plainText ) );
        }

        public static string DesEncryptKeyWithRsa( TripleDES des, RSACryptoServiceProvider rsaKey ) {
            // The layout is IV in bytes 0..7 and key in bytes 8..31, the order
            // DesDecryptKeyWithRsa unpacks; des.Key must be 24 bytes, since a 16-byte key makes
            // the second copy throw.
            byte[] keyData = new byte[ 32 ];
            // Merge DES.IV && DES.Key
            Array.Copy( des.IV, 0, keyData, 0, 8 );
            Array.Copy( des.Key, 0, keyData, 8, 24 );
            // Encrypt
            try {
                // Encrypting needs only the public half, so a public-only key loaded from file
                // works here.
                var data = rsaKey.Encrypt( keyData, false );
                return Convert.ToBase64String( data );
            }
            catch ( CryptographicException ) {
                // Failure is signalled by an empty string rather than null, so callers must test
                // for it before storing or sending the result.
                return "";
            }
        }

        /// <summary>
        /// Encrypt RSA-Private-Key using DES, returns bytes.
        /// </summary>
        public static byte[] DesEncryptPrivateRsaKeyToBytes( TripleDES des, RSACryptoServiceProvider rsaKey ) {
            // The XML includes the private parameters, so a public-only key makes
            // ToXmlString(true) throw; the output matches RsaEncryptKeyWithDes for the same cipher
            // state and is reversed by RsaDecryptKeyWithDes.
            byte[] data = StringToBytes( rsaKey.ToXmlString( true ) );
            var encryptor = des.CreateEncryptor();
            byte[] enc = encryptor.TransformFinalBlock( data, 0, data.Length );
            return enc;
        }

        /// <summary>
        /// Encrypt RSA-Private-Key using 3-DES, returns base64 string.
        /// </summary>
        public static string DesEncryptPrivateRsaKeyToBase64( TripleDES des, RSACryptoServiceProvider rsaKey ) {
            // This Base64 text is the single line SavePrivateRsaKeyToFile writes when given a
            // TripleDES key.
            var enc = DesEncryptPrivateRsaKeyToBytes( des, rsaKey );
            return Convert.ToBase64String( enc );
        }

        /// <summary>
        /// Encrypt RSA-Public-Key using DES, returns bytes.
        /// </summary>
        public static byte[] DesEncryptPublicRsaKeyToBytes( TripleDES des, RSACryptoServiceProvider rsaKey ) {
            // Only the public parameters go into the XML, so the key later rebuilt by
            // RsaDecryptKeyWithDes can encrypt and verify but not decrypt or sign.
            byte[] data = StringToBytes( rsaKey.ToXmlString( false ) );
            var encryptor = des.CreateEncryptor();
            byte[] enc = encryptor.TransformFinalBlock( data, 0, data.Length );
            return enc;
        }

        /// <summary>
        /// Encrypt RSA-Public-Key using 3-DES, returns base64 string.
        /// </summary>
        public static string DesEncryptPublicRsaKeyToBase64( TripleDES des, RSACryptoServiceProvider rsaKey ) {
            // SavePublicRsaKeyToFile writes this text when given a TripleDES key, and
            // LoadRsaKeyFromFile with the same key reads it back.
            var enc = DesEncryptPublicRsaKeyToBytes( des, rsaKey );
            return Convert.ToBase64String( enc );
        }

        /// <summary>
        /// Generate 3-DES Driver.
        /// </summary>
        public static TripleDES DesGenerateKey() {
            // Key and IV are random and live only in this instance, so it must be kept, or wrapped
            // with DesEncryptKeyWithRsa, to decrypt anything it encrypts.
            TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
            des.GenerateIV();
            des.GenerateKey();
            return des;
        }

        /// <summary>
        /// Generate 3-DES Keys using a phrase as key.
        /// </summary>
        public static TripleDES DesGenerateKey( string aPassphrase ) {
            TripleDES des = new TripleDESCryptoServiceProvider();
            SHA256Managed sha256 = new SHA256Managed();
            byte[] key = new byte[ 24 ];
            byte[] iv = new byte[ 8 ];

            // SHA-256 yields exactly 32 bytes, which the loops below split with no overlap: hash
            // bytes 0..23 become the 24-byte key and hash bytes 24..31 become the 8-byte IV.
            byte[] hash = sha256.ComputeHash( StringToBytes( aPassphrase ) );
            for ( int i = 0; i < 24; i++ ) {
                key[ i ] = hash[ i ];
            }
            for ( int i = 0; i < 8; i++ ) {
                iv[ i ] = hash[ i + 24 ];
            }
            des.Key = key;
            des.IV = iv;
            return des;
        }

        #endregion

        #region AES-256 Settings

        /// <summary>
        ///  Decrypt data block with AES cipher.
        /// </summary>
        public static byte[] AesDecryptData( RijndaelManaged aes, byte[] dataBlock ) {
            // Works like the Triple DES version but with 16-byte blocks; the cipher must carry the
            // Key, IV, mode and padding used to encrypt, or the padding check usually throws
            // CryptographicException.
            using ( var decryptor = aes.CreateDecryptor() ) {
                return decryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length );
            }
        }

        public static string AesDecryptData( string keyPhrase, byte[] dataBlock ) {
            // The cipher is rebuilt from the passphrase by AesGenerateKey, so only data from
            // AesEncryptData or AesEncryptDataToBase64 with the same passphrase decrypts here.
            var AES = AesGenerateKey( keyPhrase );
            return BytesToString( AesDecryptData( AES, dataBlock ) );
        }
        public static byte[] AesDecryptData( RijndaelManaged aes, string cipherText ) {
            // Expects Base64 from AesEncryptDataToBase64; malformed text throws FormatException.
            return AesDecryptData( aes, Convert.FromBase64String( cipherText ) );
        }

        public static string AesDecryptData( string keyPhrase, string cipherText ) {
            var AES = AesGenerateKey( keyPhrase );
            return BytesToString( AesDecryptData( AES, Convert.FromBase64String( cipherText ) ) );
        }

        /// <summary>
        /// RSA decrypt a AES key.
        /// </summary>
        /// <param name="data">AES key are put in a 48-byte in following order: IV[0..15], Key[16..47]</param>
        public static RijndaelManaged AesDecryptKeyWithRsa( string data, RSACryptoServiceProvider rsaKey ) {
            RijndaelManaged aes = null;
            // Base64 decoding stays outside the try block, so FormatException reaches the caller
            // instead of a null result.
            byte[] encData = Convert.FromBase64String( data );
            byte[] IV = new byte[ 16 ];
            byte[] key = new byte[ 32 ];
            // Decrypt
            try {
                // PKCS#1 v1.5 padding and the private half of the key are required, matching what
                // AesEncryptKeyWithRsa produced with the public half.
                var decKey = rsaKey.Decrypt( encData, false );
                aes = new RijndaelManaged();
                // Bytes 0..15 become the IV and 16..47 the key; a decrypted block shorter than 48
                // bytes throws ArgumentException from Array.Copy, which is not caught.
                Array.Copy( decKey, 0, IV, 0, 16 );
                Array.Copy( decKey, 16, key, 0, 32 );
                // The new RijndaelManaged keeps its default 128-bit block and PKCS7 padding,
                // matching both AesGenerateKey overloads, and assigning a 32-byte Key makes its
                // KeySize 256.
                aes.IV = IV;
                aes.Key = key;
            }
            catch ( CryptographicException ) {
                // Null signals a wrong RSA key or damaged data; callers must check it.
                return null;
            }
            return aes;
        }

        public static byte[] AesEncryptData( RijndaelManaged aes, byte[] dataBlock ) {
            // With PKCS7 and 16-byte blocks, output grows to the next multiple of 16 and padding
            // is always added: 20 plain bytes give 32, and 32 give 48.
            using ( var encryptor = aes.CreateEncryptor() ) {
                return encryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length );
            }
        }

        public static byte[] AesEncryptData( string keyPhrase, string plainText ) {
            // Encodes plainText as UTF-8 and encrypts with the passphrase-derived cipher;
            // AesDecryptData(keyPhrase, bytes) reverses both steps.
            var AES = AesGenerateKey( keyPhrase );
            return AesEncryptData( AES, StringToBytes( plainText ) );
        }

        public static string AesEncryptDataToBase64( RijndaelManaged aes, byte[] dataBlock ) {
            using ( var encryptor = aes.CreateEncryptor() ) {
                // This Base64 form is what AesDecryptData(RijndaelManaged, string) and
                // RsaDecryptKeyWithAes(RijndaelManaged, string) accept.
                return Convert.ToBase64String( encryptor.TransformFinalBlock( dataBlock, 0, dataBlock.Length ) );
            }
        }

        public static string AesEncryptDataToBase64( string keyPhrase, string plainText ) {
            var AES = AesGenerateKey( keyPhrase );
            return Convert.ToBase64String( AesEncryptData( AES, StringToBytes( plainText ) ) );
        }

        /// <summary>
        /// Encrypt RSA-Private-Key using AES, returns bytes.
        /// </summary>
        public static byte[] AesEncryptPrivateRsaKeyToBytes( RijndaelManaged aes, RSACryptoServiceProvider rsaKey ) {
            // The XML holds the private parameters, so a public-only key makes ToXmlString(true)
            // throw; the bytes match RsaEncryptKeyWithAes for the same cipher state.
            byte[] data = StringToBytes( rsaKey.ToXmlString( true ) );
            var encryptor = aes.CreateEncryptor();
            byte[] enc = encryptor.TransformFinalBlock( data, 0, data.Length );
            return enc;
        }

        /// <summary>
        /// Encrypt RSA-Private-Key using AES, returns base64 string.
        /// </summary>
        public static string AesEncryptPrivateRsaKeyToBase64( RijndaelManaged aes, RSACryptoServiceProvider rsaKey ) {
            // SavePrivateRsaKeyToFile writes this text when given a RijndaelManaged key, and
            // LoadRsaKeyFromFile with that key restores the pair.
            var enc = AesEncryptPrivateRsaKeyToBytes( aes, rsaKey );
            return Convert.ToBase64String( enc );
        }

        /// <summary>
        /// Encrypt RSA-Public-Key using AES, returns bytes.
        /// </summary>
        public static byte[] AesEncryptPublicRsaKeyToBytes( RijndaelManaged aes, RSACryptoServiceProvider rsaKey ) {
            // Only public parameters are serialized, so this works for any RSA key, and the
            // restored key cannot decrypt or sign.
            byte[] data = StringToBytes( rsaKey.ToXmlString( false ) );
            var encryptor = aes.CreateEncryptor();
            byte[] enc = encryptor.TransformFinalBlock( data, 0, data.Length );
            return enc;
        }

        /// <summary>
        /// Encrypt RSA-Public-Key using AES, returns base64 string.
        /// </summary>
        public static string AesEncryptPublicRsaKeyToBase64( RijndaelManaged aes, RSACryptoServiceProvider rsaKey ) {

            var enc = AesEncryptPublicRsaKeyToBytes( aes, rsaKey );
            return Convert.ToBase64String( enc );

        }

        public static string AesEncryptKeyWithRsa( RijndaelManaged aes, RSACryptoServiceProvider rsaKey ) {
            // The IV fills bytes 0..15 and the key bytes 16..47, as AesDecryptKeyWithRsa expects;
            // the cipher must hold a 16-byte IV and a 32-byte key, or Array.Copy throws.
            byte[] keyData = new byte[ 48 ];
            // Merge AES.IV && AES.Key
            Array.Copy( aes.IV, 0, keyData, 0, 16 );
            Array.Copy( aes.Key, 0, keyData, 16, 32 );
            // Encrypt
            try {
                // Only the public half is needed, so a recipient's public key loaded from file
                // suffices.
                var data = rsaKey.Encrypt( keyData, false );
                return Convert.ToBase64String( data );
            }
            catch ( CryptographicException ) {
                // An empty string, not null, marks failure here; callers must test for it.
                return "";
            }
        }

        /// <summary>
        /// Generate AES-256 Keys.
        /// </summary>
        public static RijndaelManaged AesGenerateKey( string aPassphrase ) {
            RijndaelManaged aes = new RijndaelManaged();
            SHA256Managed sha256 = new SHA256Managed();

            // Block and feedback size are fixed at 128 bits, while KeySize keeps the
            // RijndaelManaged default of 256, so key is 32 bytes and iv 16 bytes.
            aes.BlockSize = 128;
            aes.FeedbackSize = 128;
            aes.Padding = PaddingMode.PKCS7;
            int i;
            byte[] key = new byte[ aes.KeySize / 8 ];
            byte[] iv = new byte[ aes.BlockSize / 8 ];

            // SHA-256 returns 32 bytes and the loop copies KeySize / 8 = 32 of them, so the whole
            // hash becomes the AES key; the UTF-8 encoding matches StringToBytes.
            byte[] hash = sha256.ComputeHash( System.Text.Encoding.UTF8.GetBytes( aPassphrase ) );
            for ( i = 0; i < aes.KeySize / 8; i++ ) {
                key[ i ] = hash[ i ];
            }
            // No hash bytes go into the IV; it is set to zeros, so an encryptor and a decryptor
            // built from the same passphrase agree on it.
            for ( i = 0; i < aes.BlockSize / 8; i++ ) {
                iv[ i ] = 0;
            }
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        public static RijndaelManaged AesGenerateKey() {
            // Same block and padding settings as the passphrase overload, with a random key and
            // IV; keep the instance, or wrap it with AesEncryptKeyWithRsa, to decrypt later.
            RijndaelManaged aes = new RijndaelManaged() {
                BlockSize = 128,
                FeedbackSize = 128,
                Padding = PaddingMode.PKCS7
            };
            aes.GenerateKey();
            aes.GenerateIV();
            return aes;
        }


        #endregion

        #region RSA Settings

        /// <summary>
        /// Rebuild RSA KeyPair from XmlString.
        /// </summary>
        public static RSACryptoServiceProvider RsaDecodeKey( string base64String ) {
            // Expects Base64 of UTF-8 XML as written by RsaEncodePrivateKeyToBase64 or
            // RsaEncodePublicKeyToBase64; the provider holds a private key only if the XML had
            // one.
            var s = BytesToString( Convert.FromBase64String( base64String ) );

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString( s );
            return rsa;

        }

        /// <summary>
        /// Decrypt RSA-Key using AES.
        /// </summary>
        public static RSACryptoServiceProvider RsaDecryptKeyWithAes( RijndaelManaged aes, byte[] encBytes ) {

            // Descrypt Key.
            var s = BytesToString( AesDecryptData( aes, encBytes ) );

            // A wrong AES key or IV usually fails at the padding check inside AesDecryptData, and
            // if it does not, FromXmlString throws on text that is not RSA key XML.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString( s );
            return rsa;

        }
        /// <summary>
        /// Decrypt RSA-Key using AES.
        /// </summary>
        public static RSACryptoServiceProvider RsaDecryptKeyWithAes( RijndaelManaged aes, string base64String ) {

            // Accepts the output of AesEncryptPrivateRsaKeyToBase64,
            // AesEncryptPublicRsaKeyToBase64 and RsaEncryptKeyWithAesToBase64.
            return RsaDecryptKeyWithAes( aes, Convert.FromBase64String( base64String ) );

        }

        /// <summary>
        /// Decrypt RSA-Key using 3DES
        /// </summary>
        public static RSACryptoServiceProvider RsaDecryptKeyWithDes( TripleDES des, byte[] encBytes ) {

            // Descrypt Key.
            var s = BytesToString( DesDecryptData( des, encBytes ) );


            // Either private or public XML is accepted, so this restores keys saved by both
            // SavePrivateRsaKeyToFile and SavePublicRsaKeyToFile with a TripleDES key.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString( s );
            return rsa;

        }

        /// <summary>
        /// Decrypt RSA-Key using 3DES.
        /// </summary>
        public static RSACryptoServiceProvider RsaDecryptKeyWithDes( TripleDES des, string base64String ) {

            // Accepts the output of DesEncryptPrivateRsaKeyToBase64,
            // DesEncryptPublicRsaKeyToBase64 and RsaEncryptKeyWithDesToBase64.
            return RsaDecryptKeyWithDes( des, Convert.FromBase64String( base64String ) );

        }

        public static byte[] RsaEncryptKeyWithAes( RSACryptoServiceProvider rsa, RijndaelManaged aes ) {
            // Needs a key with private parameters; the result equals
            // AesEncryptPrivateRsaKeyToBytes for the same cipher, and RsaDecryptKeyWithAes
            // reverses it.
            var data = RsaGetPrivateKeyBytes( rsa );
            return AesEncryptData( aes, data );
        }

        public static string RsaEncryptKeyWithAesToBase64( RSACryptoServiceProvider rsa, RijndaelManaged aes ) {
            var data = RsaGetPrivateKeyBytes( rsa );
            return AesEncryptDataToBase64( aes, data );
        }


        public static byte[] RsaEncryptKeyWithDes( RSACryptoServiceProvider rsa, TripleDES des ) {
            // Needs a key with private parameters; the result equals
            // DesEncryptPrivateRsaKeyToBytes for the same cipher, and RsaDecryptKeyWithDes
            // reverses it.
            var data = RsaGetPrivateKeyBytes( rsa );
            return DesEncryptData( des, data );
        }

        public static string RsaEncryptKeyWithDesToBase64( RSACryptoServiceProvider rsa, TripleDES des ) {
            var data = RsaGetPrivateKeyBytes( rsa );
            return DesEncryptDataToBase64( des, data );
        }

        /// <summary>
        /// Encode RSA-key into XmlString, the result contains both private and public key.
        /// </summary>
        public static string RsaEncodePrivateKeyToBase64( RSACryptoServiceProvider rsaKey ) {
            // Throws on a public-only key; the Base64 step turns the multi-element XML into one
            // line that SaveBytes can store and LoadBytes can read back.
            string keystring = rsaKey.ToXmlString( true );
            byte[] data = StringToBytes( keystring );
            return Convert.ToBase64String( data );
        }

        /// <summary>
        /// Encode RSA-key into XmlString, the result contains only the public key.
        /// </summary>
        public static string RsaEncodePublicKeyToBase64( RSACryptoServiceProvider rsaKey ) {
            // Works for any RSA key, since only the modulus and exponent are written; RsaDecodeKey
            // restores a verify-and-encrypt-only key from it.
            string keystring = rsaKey.ToXmlString( false );
            byte[] data = StringToBytes( keystring );
            return Convert.ToBase64String( data );
        }

        public static RSACryptoServiceProvider RsaGenerateKey() {

            try {
                // The parameterless constructor gives a provider with a new random key pair of its
                // default size; null is returned only if construction throws
                // CryptographicException.
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                return rsa;
            }
            catch ( CryptographicException ) {
                return null;
            }

        }

        /// <summary>
        /// Returns RSA-Key Bytes which has public and private key.
        /// </summary>
        public static byte[] RsaGetPrivateKeyBytes( RSACryptoServiceProvider rsa ) {
            var data = StringToBytes( rsa.ToXmlString( true ) );                // Contains Both Private & Public Key 
            return data;
        }

        /// <summary>
        /// Returns RSA-Key Bytes which has only the public key.
        /// </summary>
        public static byte[] RsaGetPublicKeyBytes( RSACryptoServiceProvider rsa ) {
            var data = StringToBytes( rsa.ToXmlString( false ) );                // Contains Only Public Key
            return data;
        }


        /// <summary>
        /// Sign a message using RSA.
        /// </summary>
        public static string RsaSignMessage( RSACryptoServiceProvider rsa, string message ) {
            // Signs the SHA-1 hash of the UTF-8 bytes, which needs the private key; verification
            // must use exactly the same string, since any changed character changes the hash.
            var messageBytes = StringToBytes( message );
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            var msgHashBytes = sha1.ComputeHash( messageBytes );
            // OID of SHA-1
            var signedBytes = rsa.SignHash( msgHashBytes, "1.3.14.3.2.26" );
            return Convert.ToBase64String( signedBytes );
        }

        /// <summary>
        ///  Verify the signature.
        /// </summary>
        public static bool RsaVerifyMessage( RSACryptoServiceProvider rsa, string message, string signature ) {
            var messageBytes = StringToBytes( message );
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            var msgHashBytes = sha1.ComputeHash( messageBytes );
            // OID of SHA-1
            var sigBytes = Convert.FromBase64String( signature );
            // A public key suffices; a mismatched message or signature returns false, while
            // malformed Base64 throws FormatException first.
            return rsa.VerifyHash( msgHashBytes, "1.3.14.3.2.26", sigBytes );
        }

        #endregion

        #region Check-Sum And Other Hash Methods


        public static string CreateSalt( int length ) {
            // Each random byte maps to one printable ASCII character from 33 to 126 through 33 + b
            // % 94: byte 200 gives 12 and so '-' (45), byte 255 gives 67 and so 'd' (100); length
            // 0 yields an empty string.
            StringBuilder builder = new StringBuilder();
            byte[] code = new byte[ length ];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes( code );
            for ( int i = 0; i < length; i++ ) {
                char ascii = (char) ( 33 + code[ i ] % 94 );
                builder.Append( ascii );
            }
            return builder.ToString();
        }

        public static Guid CreateGuid( string plainText ) {
            // MD5 always yields 16 bytes, exactly what the Guid constructor needs, so the same
            // text always maps to the same Guid.
            byte[] guidBytes = Md5Hash( plainText );
            Guid guid = new Guid( guidBytes );
            return guid;
        }


        /// <summary>
        /// MD5 
        /// </summary>
        public static byte[] Md5Hash( byte[] data ) {
            // The digest is 16 bytes, so Md5HashToBase64 returns 24 characters ending in "==".
            MD5 md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash( data );
        }
        /// <summary>
        /// MD5 
        /// </summary>
        public static byte[] Md5Hash( string data ) {
            // Hashes the UTF-8 bytes of the text, so a character outside ASCII counts as two to
            // four bytes.
            return Md5Hash( StringToBytes( data ) );
        }

        /// <summary>
        /// MD5 To Base64
        /// </summary>
        public static string Md5HashToBase64( byte[] data ) {
            return Convert.ToBase64String( Md5Hash( data ) );
        }
        /// <summary>
        /// MD5 To Base64 
        /// </summary>
        public static string Md5HashToBase64( string data ) {
            return Convert.ToBase64String( Md5Hash( data ) );
        }


        /// <summary>
        /// SHA-1
        /// </summary>
        public static byte[] Sha1Hash( byte[] data ) {
            // The digest is 20 bytes, which Base64 encodes as 28 characters ending in one '='.
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash( data );
        }
        /// <summary>
        /// SHA-1
        /// </summary>
        public static byte[] Sha1Hash( string data ) {
            return Sha1Hash( StringToBytes( data ) );
        }

        /// <summary>
        /// SHA-1 To Base64
        /// </summary>
        public static string Sha1HashToBase64( byte[] data ) {
            return Convert.ToBase64String( Sha1Hash( data ) );
        }
        /// <summary>
        /// SHA-1 To Base64 
        /// </summary>
        public static string Sha1HashToBase64( string data ) {
            return Convert.ToBase64String( Sha1Hash( data ) );
        }

        /// <summary>
        /// SHA-256
        /// </summary>
        public static byte[] Sha256Hash( byte[] data ) {
            // The digest is 32 bytes, which Base64 encodes as 44 characters ending in one '='.
            SHA256 sha256 = new SHA256CryptoServiceProvider();
            return sha256.ComputeHash( data );
        }
        /// <summary>
        /// SHA-256
        /// </summary>
        public static byte[] Sha256Hash( string data ) {
            return Sha256Hash( StringToBytes( data ) );
        }

        /// <summary>
        /// SHA-256 To Base64
        /// </summary>
        public static string Sha256HashToBase64( byte[] data ) {
            return Convert.ToBase64String( Sha256Hash( data ) );
        }
        /// <summary>
        /// SHA-256 To Base64 
        /// </summary>
        public static string Sha256HashToBase64( string data ) {
            return Convert.ToBase64String( Sha256Hash( data ) );
        }

        /// <summary>
        /// SHA-512
        /// </summary>
        public static byte[] Sha512Hash( byte[] data ) {
            // The digest is 64 bytes, which Base64 encodes as 88 characters ending in "==".
            SHA512 sha512 = new SHA512CryptoServiceProvider();
            return sha512.ComputeHash( data );
        }

        /// <summary>
        /// SHA-512
        /// </summary>
        public static byte[] Sha512Hash( string data ) {
            return Sha512Hash( StringToBytes( data ) );
        }


        /// <summary>
        /// SHA-512 To Base64
        /// </summary>
        public static string Sha512HashToBase64( byte[] data ) {
            return Convert.ToBase64String( Sha512Hash( data ) );
        }
        /// <summary>
        /// SHA-512 To Base64 
        /// </summary>
        public static string Sha512HashToBase64( string data ) {
            return Convert.ToBase64String( Sha512Hash( data ) );
        }

        #endregion

        #region String and Base64 Conversion

        public static byte[] StringToBytes( string s ) {
            // Every text-to-bytes step in the class goes through UTF-8 here or directly, so
            // strings round-trip only when both sides use this encoding; null input throws
            // ArgumentNullException.
            return Encoding.UTF8.GetBytes( s );
        }

        public static string BytesToString( byte[] b ) {
            // Invalid UTF-8 sequences become replacement characters instead of throwing, so
            // garbled decrypted data may come back as a string without an error.
            return Encoding.UTF8.GetString( b );
        }

        /// <summary>
        /// Encode a string into a base64 string.
        /// </summary>
        public static string StringToBase64( string inputString ) {
            // Inverse of Base64ToString; the output holds no line breaks.
            byte[] data = Encoding.UTF8.GetBytes( inputString );
            return Convert.ToBase64String( data );
        }

        /// <summary>
        /// Decode a string from a base64 string.
        /// </summary>
        public static string Base64ToString( string base64String ) {
            // Malformed Base64 throws FormatException; the decoded bytes are read as UTF-8.
            byte[] data = Convert.FromBase64String( base64String );
            return Encoding.UTF8.GetString( data );
        }

        /// <summary>
        /// Compress a string using GZip.
        /// </summary>
        public static string CompressString( string s ) {
            var memStream = new MemoryStream();
            var gzipStream = new GZipStream( memStream, CompressionMode.Compress );
            var writer = new StreamWriter( gzipStream, Encoding.UTF8 );
            writer.Write( s );
            writer.Flush();
            gzipStream.Flush();
            // Closing the writer also closes the GZip stream and the MemoryStream beneath it, and
            // that close writes the GZip trailer; without it the output would be incomplete.
            writer.Close();
            gzipStream.Close();
            memStream.Close();
            // ToArray still works on a closed MemoryStream and must come after the close above, or
            // the trailer bytes would be missing.
            var bytes = memStream.ToArray();
            // Base64 so that DecompressString(string) can read the result back.
            var base64 = Convert.ToBase64String( bytes );
            return base64;
        }

        /// <summary>
        /// Compress a string into bytes using GZip.
        /// </summary>
        public static byte[] CompressStringToBytes( string s ) {
            // Gives the same bytes as CompressString before its Base64 step;
            // DecompressString(byte[]) reverses it.
            var memStream = new MemoryStream();
            var gzipStream = new GZipStream( memStream, CompressionMode.Compress );
            var writer = new StreamWriter( gzipStream, Encoding.UTF8 );
            writer.Write( s );
            writer.Flush();
            gzipStream.Flush();
            writer.Close();
            gzipStream.Close();
            memStream.Close();
            var bytes = memStream.ToArray();
            return bytes;
        }

        /// <summary>
        /// Compress a bytes using GZip.
        /// </summary>
        public static byte[] CompressBytes( byte[] b ) {
            var memStream = new MemoryStream();
            var gzipStream = new GZipStream( memStream, CompressionMode.Compress );
            gzipStream.Write( b, 0, b.Length );
            gzipStream.Flush();
            // Closing the GZip stream writes its trailer and closes memStream, whose ToArray still
            // returns the full content afterward.
            gzipStream.Close();
            memStream.Close();
            byte[] bytes = memStream.ToArray();
            return bytes;
        }

        /// <summary>
        /// DeCompress a bytes using GZip.
        /// </summary>
        public static byte[] DecompressBytes( byte[] b ) {
            // The input must be complete GZip data; a bad header makes reading throw
            // InvalidDataException.
            var memStream = new MemoryStream( b );
            var gzipStream = new GZipStream( memStream, CompressionMode.Decompress );

            MemoryStream decomStream = new MemoryStream();
            // CopyTo reads until the end of the compressed data, and ToArray below still works
            // after decomStream is closed.
            gzipStream.CopyTo( decomStream );
            decomStream.Flush();
            decomStream.Close();
            var output = decomStream.ToArray();

            gzipStream.Close();
            memStream.Close();

            return output;
        }

        /// <summary>
        /// Decompress the given bytes.
        /// </summary>
        public static string DecompressString( byte[] data ) {
            var memStream = new MemoryStream( data );
            var gzipStream = new GZipStream( memStream, CompressionMode.Decompress );
            // Reads UTF-8 to match CompressString and CompressStringToBytes.
            var reader = new StreamReader( gzipStream, Encoding.UTF8 );
            var s = reader.ReadToEnd();
            reader.Close();
            gzipStream.Close();
            memStream.Close();
            return s;
        }

        /// <summary>
        /// Decompress the past string.
        /// </summary>
        public static string DecompressString( string s ) {
            // Expects the Base64 text from CompressString.
            byte[] data = Convert.FromBase64String( s );
            return DecompressString( data );
        }

        #endregion

        #region Save / Read Key From File

        /// <summary>
        /// Load Bytes from file.
        /// </summary>
        private static string LoadBytes( string filename ) {
            // Only the first line is read, which holds the whole key because SaveBytes writes one
            // line and Base64 output has no line breaks; an empty file gives null, which the
            // Base64 decode in the callers rejects with ArgumentNullException.
            var fs = new FileStream( filename, FileMode.Open, FileAccess.Read );
            var reader = new StreamReader( fs );
            string s = reader.ReadLine();
            reader.Close();
            return s;
        }

        public static RSACryptoServiceProvider LoadRsaKeyFromFile( string filename ) {
            // Reads a plain Base64 XML file as written by SavePrivateRsaKeyToFile or
            // SavePublicRsaKeyToFile without a cipher.
            var base64Key = LoadBytes( filename );
            return RsaDecodeKey( base64Key );
        }
        public static RSACryptoServiceProvider LoadRsaKeyFromFile( string filename, TripleDES key ) {
            // The file must have been written with a TripleDES holding the same key and IV.
            var base64Key = LoadBytes( filename );
            return RsaDecryptKeyWithDes( key, base64Key );
        }
        public static RSACryptoServiceProvider LoadRsaKeyFromFile( string filename, RijndaelManaged key ) {
            // The file must have been written with a RijndaelManaged holding the same key and IV,
            // such as one rebuilt by AesGenerateKey from the same passphrase.
            var base64Key = LoadBytes( filename );
            return RsaDecryptKeyWithAes( key, base64Key );
        }

        /// <summary>
        /// Save Bytes to file.
        /// </summary>
        private static void SaveBytes( string filename, string base64 ) {
            // FileMode.Create replaces any existing file, and the line break added by WriteLine is
            // stripped again by ReadLine in LoadBytes.
            var fs = new FileStream( filename, FileMode.Create, FileAccess.Write );
            var writer = new StreamWriter( fs );
            writer.WriteLine( base64 );
            writer.Close();
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string filename ) {
            // Stores the full key pair as unencrypted Base64 XML; LoadRsaKeyFromFile(filename)
            // restores it.
            SaveBytes( filename, RsaEncodePrivateKeyToBase64( rsa ) );
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string filename, TripleDES key ) {
            SaveBytes( filename, DesEncryptPrivateRsaKeyToBase64( key, rsa ) );
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string filename, RijndaelManaged key ) {
            SaveBytes( filename, AesEncryptPrivateRsaKeyToBase64( key, rsa ) );
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string privateFile, string publicFile ) {
            // The public file holds only public parameters, so it can be handed out while the
            // private file keeps the full pair.
            SaveBytes( privateFile, RsaEncodePrivateKeyToBase64( rsa ) );
            SaveBytes( publicFile, RsaEncodePublicKeyToBase64( rsa ) );
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string privateFile, string publicFile, TripleDES key ) {
            // Only the private file is encrypted; the public file stays plain Base64 and loads
            // with LoadRsaKeyFromFile(filename) alone.
            SaveBytes( privateFile, DesEncryptPrivateRsaKeyToBase64( key, rsa ) );
            SaveBytes( publicFile, RsaEncodePublicKeyToBase64( rsa ) );
        }

        public static void SavePrivateRsaKeyToFile( RSACryptoServiceProvider rsa, string privateFile, string publicFile, RijndaelManaged key ) {
            // Only the private file is encrypted with AES; the public file stays plain and loads
            // without a key.
            SaveBytes( privateFile, AesEncryptPrivateRsaKeyToBase64( key, rsa ) );
            SaveBytes( publicFile, RsaEncodePublicKeyToBase64( rsa ) );
        }

        public static void SavePublicRsaKeyToFile( RSACryptoServiceProvider rsa, string filename ) {
            // Written unencrypted, so LoadRsaKeyFromFile(filename) restores a key that can encrypt
            // and verify only.
            SaveBytes( filename, RsaEncodePublicKeyToBase64( rsa ) );
        }

        public static void SavePublicRsaKeyToFile( RSACryptoServiceProvider rsa, string filename, TripleDES key ) {
            // Needs the same Triple DES key and IV on loading through LoadRsaKeyFromFile(filename,
            // TripleDES).
            SaveBytes( filename, DesEncryptPublicRsaKeyToBase64( key, rsa ) );
        }

        public static void SavePublicRsaKeyToFile( RSACryptoServiceProvider rsa, string filename, RijndaelManaged key ) {
            // Needs the same AES key and IV on loading through LoadRsaKeyFromFile(filename,
            // RijndaelManaged).
            SaveBytes( filename, AesEncryptPublicRsaKeyToBase64( key, rsa ) );
        }

        #endregion
    }
}
