/*
 * Tests that CryptoHelper's encrypt, encode, wrap, hash, compress and key-file calls each come
 * back to their input through the matching inverse call. Triple DES and AES are run both with a
 * passphrase string and with generated key objects. One RSA key pair is encoded, used to wrap the
 * symmetric keys, wrapped by those keys in turn, and used to sign. The key-file test works in its
 * own temporary folder and deletes it in a finally block, so a failed assertion still leaves
 * nothing behind.
 */
using System;
using System.IO;
using System.Text;
using MelleRix.RenneDor.Extensions;
using Xunit;

namespace RenneDor.Tests
{
    public class CryptoHelperTests
    {
        /// <summary>
        /// Holds a comma, spaces and digits, so the round trips cover more than plain letters; the
        /// RSA test also signs this text.
        /// </summary>
        private const string Text = "Job Book, job 42";

        [Fact]
        public void TripleDesAndAesRoundTripWithAPassphraseAndWithGeneratedKeys()
        {
            // The passphrase overload of DesDecryptData is expected to accept the output of both
            // DesEncryptDataToBase64 and DesEncryptData.
            Assert.Equal(Text, CryptoHelper.DesDecryptData("pass", CryptoHelper.DesEncryptDataToBase64("pass", Text)));
            Assert.Equal(Text, CryptoHelper.DesDecryptData("pass", CryptoHelper.DesEncryptData("pass", Text)));
            Assert.Equal(Text, CryptoHelper.AesDecryptData("pass", CryptoHelper.AesEncryptDataToBase64("pass", Text)));
            Assert.Equal(Text, CryptoHelper.AesDecryptData("pass", CryptoHelper.AesEncryptData("pass", Text)));
            // The same text under two passphrases must give different output, which shows the
            // passphrase really feeds the key.
            Assert.NotEqual(CryptoHelper.AesEncryptDataToBase64("pass", Text), CryptoHelper.AesEncryptDataToBase64("other", Text));

            var des = CryptoHelper.DesGenerateKey();
            var aes = CryptoHelper.AesGenerateKey();
            // The generated-key overloads work on bytes, so the text goes through StringToBytes
            // and comes back through BytesToString.
            var data = CryptoHelper.StringToBytes(Text);
            Assert.Equal(Text, CryptoHelper.BytesToString(CryptoHelper.DesDecryptData(des, CryptoHelper.DesEncryptDataToBase64(des, data))));
            Assert.Equal(Text, CryptoHelper.BytesToString(CryptoHelper.AesDecryptData(aes, CryptoHelper.AesEncryptDataToBase64(aes, data))));
        }

        [Fact]
        public void RsaKeysEncodeWrapSignAndVerify()
        {
            var rsa = CryptoHelper.RsaGenerateKey();
            var aes = CryptoHelper.AesGenerateKey();
            var des = CryptoHelper.DesGenerateKey();
            // The XML with private parameters is the reference for every private-key round trip
            // below.
            var privateKey = rsa.ToXmlString(true);

            Assert.Equal(privateKey, CryptoHelper.RsaDecodeKey(CryptoHelper.RsaEncodePrivateKeyToBase64(rsa)).ToXmlString(true));
            // Only the public part is encoded here, so the decoded key is compared through its
            // public parameters alone.
            var publicOnly = CryptoHelper.RsaDecodeKey(CryptoHelper.RsaEncodePublicKeyToBase64(rsa));
            Assert.Equal(rsa.ToXmlString(false), publicOnly.ToXmlString(false));

            // The key is wrapped with the public half and unwrapped with the full pair; equal Key
            // bytes prove the round trip.
            Assert.Equal(aes.Key, CryptoHelper.AesDecryptKeyWithRsa(CryptoHelper.AesEncryptKeyWithRsa(aes, publicOnly), rsa).Key);
            Assert.Equal(des.Key, CryptoHelper.DesDecryptKeyWithRsa(CryptoHelper.DesEncryptKeyWithRsa(des, publicOnly), rsa).Key);

            // The reverse direction: the RSA private key is wrapped by the symmetric key, and all
            // private parameters must survive.
            Assert.Equal(privateKey, CryptoHelper.RsaDecryptKeyWithAes(aes, CryptoHelper.RsaEncryptKeyWithAesToBase64(rsa, aes)).ToXmlString(true));
            Assert.Equal(privateKey, CryptoHelper.RsaDecryptKeyWithDes(des, CryptoHelper.RsaEncryptKeyWithDes(rsa, des)).ToXmlString(true));

            var signature = CryptoHelper.RsaSignMessage(rsa, Text);
            // The signature is made with the private key but checked with the public one only;
            // adding a single "." to the text must make the check fail.
            Assert.True(CryptoHelper.RsaVerifyMessage(publicOnly, Text, signature));
            Assert.False(CryptoHelper.RsaVerifyMessage(publicOnly, Text + ".", signature));
        }

        [Fact]
        public void HashesSaltAndGuids()
        {
            // A fixed expected Base64 digest pins both the hash algorithm and the text encoding it
            // uses.
            Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", CryptoHelper.Sha256HashToBase64("abc"));
            // The string overload must hash exactly like the UTF-8 bytes of that string.
            Assert.Equal(CryptoHelper.Sha256HashToBase64("abc"), CryptoHelper.Sha256HashToBase64(Encoding.UTF8.GetBytes("abc")));
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", CryptoHelper.Md5HashToBase64("abc"));
            Assert.Equal(12, CryptoHelper.CreateSalt(12).Length);
            // CreateGuid must be deterministic: the same text gives the same Guid, and one extra
            // character gives another.
            Assert.Equal(CryptoHelper.CreateGuid(Text), CryptoHelper.CreateGuid(Text));
            Assert.NotEqual(CryptoHelper.CreateGuid(Text), CryptoHelper.CreateGuid(Text + "."));
        }

        [Fact]
        public void StringsAndBytesCompressAndDecompress()
        {
            Assert.Equal("hello hello", CryptoHelper.DecompressString(CryptoHelper.CompressString("hello hello")));
            // DecompressString is expected to accept the output of both CompressString and
            // CompressStringToBytes.
            Assert.Equal("hello hello", CryptoHelper.DecompressString(CryptoHelper.CompressStringToBytes("hello hello")));
            // A thousand repeated 'x' characters are used because such input surely shrinks; a
            // very short input could grow once compressed.
            var data = Encoding.UTF8.GetBytes(new string('x', 1000));
            var compressed = CryptoHelper.CompressBytes(data);
            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, CryptoHelper.DecompressBytes(compressed));
        }

        [Fact]
        public void KeyFilesAreSavedAndLoaded()
        {
            var rsa = CryptoHelper.RsaGenerateKey();
            var aes = CryptoHelper.AesGenerateKey();
            var des = CryptoHelper.DesGenerateKey();
            // A new folder name per run keeps these key files apart from any other run.
            var folder = Path.Combine(Path.GetTempPath(), "keys-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var privateFile = Path.Combine(folder, "private.key");
            var publicFile = Path.Combine(folder, "public.key");
            try
            {
                // This overload writes the private and the public file together; loading the
                // public file gives back the public parameters only.
                CryptoHelper.SavePrivateRsaKeyToFile(rsa, privateFile, publicFile);
                Assert.Equal(rsa.ToXmlString(true), CryptoHelper.LoadRsaKeyFromFile(privateFile).ToXmlString(true));
                Assert.Equal(rsa.ToXmlString(false), CryptoHelper.LoadRsaKeyFromFile(publicFile).ToXmlString(false));

                // This overload encrypts the private file with the AES key and overwrites the
                // earlier one, so loading it needs that same key.
                CryptoHelper.SavePrivateRsaKeyToFile(rsa, privateFile, aes);
                Assert.Equal(rsa.ToXmlString(true), CryptoHelper.LoadRsaKeyFromFile(privateFile, aes).ToXmlString(true));

                CryptoHelper.SavePrivateRsaKeyToFile(rsa, privateFile, des);
                Assert.Equal(rsa.ToXmlString(true), CryptoHelper.LoadRsaKeyFromFile(privateFile, des).ToXmlString(true));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
