/*
 * Turns any object into XML (through DataContractSerializer or XmlSerializer) or JSON (through
 * DataContractJsonSerializer), returned as a string, written to a caller's stream, or saved to a
 * file. The file methods open a FileStream and may stack a GZipStream, and optionally a
 * CryptoStream, on top of it. They pass the top layer to the matching *Stream method, then close
 * the layers from the innermost outward. SerializeToDcXmlString, SerializeToXmlStream,
 * SerializeToXmlString and, on request, SerializeToJsonString append a trailer comment naming the
 * object's full type name and its assembly's simple name. The encrypted variants get their cipher
 * from AesGenerateKey.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Runtime.Serialization;
using System.Xml;

using System.Xml.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MelleRix.Common.Extensions
{
    public static class SerializationExtensions
    {
        /// <summary>
        /// This is a case-sensitive prefix test for an XML declaration, so text with leading
        /// whitespace or a leading U+FEFF character returns false. A null string throws instead of
        /// returning false.
        /// </summary>
        public static bool IsXml(this string s)
        {
            return s.StartsWith("<?xml");
        }

        public static void SerializeToCompressedDcXmlFile(this object item, string filename)
        {
            try
            {
                // FileMode.Create truncates any existing file. The GZipStream is opened with
                // leaveOpen true, so closing it writes the gzip trailer into fs without closing
                // fs, and fs is closed separately below.
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                GZipStream gzip = new GZipStream(fs, CompressionMode.Compress, true);
                SerializeToDcXmlStream(item, gzip);
                gzip.Flush();
                gzip.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToCompressedEncryptedDcXmlFile(this object item, string filename, string password)
        {
            try
            {
                // The returned object holds the key and IV. CreateEncryptor uses them for the
                // CryptoStream below.
                RijndaelManaged aes = AesGenerateKey(password);
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                // The layers are fs under CryptoStream under GZipStream, so data is compressed
                // before it is encrypted. Reading the file back means decrypting first, then
                // decompressing.
                CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write, true);
                GZipStream gzip = new GZipStream(cs, CompressionMode.Compress, true);
                SerializeToDcXmlStream(item, gzip);
                // The close order matters here. Closing gzip emits its last compressed bytes into
                // cs. Closing cs then writes the final padded block into fs. In the reverse order,
                // the tail of the data would never reach the file.
                gzip.Flush();
                gzip.Close();

                cs.Flush();
                cs.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public static void SerializeToCompressedEncryptedJsonFile(this object item, string filename, string password)
        {
            try
            {
                RijndaelManaged aes = AesGenerateKey(password);
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write, true);
                GZipStream gzip = new GZipStream(cs, CompressionMode.Compress, true);
                // The JSON stream writer adds no type trailer, so the encrypted file holds only
                // the compressed JSON.
                SerializeToJsonStream(item, gzip);
                gzip.Flush();
                gzip.Close();

                cs.Flush();
                cs.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }public static void SerializeToCompressedEncryptedXmlFile(this object item, string filename, string password)
        {
            try
            {
                RijndaelManaged aes = AesGenerateKey(password);
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write, true);
                GZipStream gzip = new GZipStream(cs, CompressionMode.Compress, true);
                // Here the type trailer from SerializeToXmlStream is compressed and encrypted
                // along with the document.
                SerializeToXmlStream(item, gzip);
                gzip.Flush();
                gzip.Close();

                cs.Flush();
                cs.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToCompressedJsonFile(this object item, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                GZipStream gzip = new GZipStream(fs, CompressionMode.Compress, true);
                SerializeToJsonStream(item, gzip);
                gzip.Flush();
                gzip.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public static void SerializeToCompressedXmlFile(this object item, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                GZipStream gzip = new GZipStream(fs, CompressionMode.Compress, true);
                SerializeToXmlStream(item, gzip);
                gzip.Flush();
                gzip.Close();

                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToDcXmlFile(this object item, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                // There is no compression layer. The XmlWriter inside leaves fs open, so fs is
                // flushed and closed here.
                SerializeToDcXmlStream(item, fs);
                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToDcXmlStream(this object item, Stream st)
        {
            // The serializer is built from the runtime type, so a derived instance is written as
            // its own type. A null item throws at GetType.
            DataContractSerializer dtcs = new DataContractSerializer(item.GetType());

            XmlWriterSettings xmlwriterSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = Encoding.UTF8
            };

            // XmlWriterSettings.CloseOutput defaults to false. Disposing the writer therefore
            // flushes into st but leaves it open, which lets callers close their gzip, crypto or
            // file layers afterwards.
            using (XmlWriter xw = XmlWriter.Create(st, xmlwriterSettings))
            {
                dtcs.WriteObject(xw, item);
            }
        }
        public static string SerializeToDcXmlString(this object item)
        {
            MemoryStream ms = new MemoryStream();
            DataContractSerializer dtcs = new DataContractSerializer(item.GetType());

            // UTF8Encoding(false) omits the byte-order mark. With Encoding.UTF8, the decoded
            // string would begin with U+FEFF and IsXml would reject it.
            XmlWriterSettings xmlwriterSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false)
            };

            using (XmlWriter xw = XmlWriter.Create(ms, xmlwriterSettings))
            {
                dtcs.WriteObject(xw, item);
            }

            string s = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            Type ot = item.GetType();
            AssemblyName assyName = new AssemblyName(ot.Assembly.FullName);
            // For a type App.Models.Order in assembly App.Models, this appends "<!--
            // App.Models.Order,App.Models -->" after the root element's closing tag.
            s += String.Format("<!-- {0},{1} -->", ot.FullName, assyName.Name);
            return s;
        }

        public static void SerializeToJsonFile(this object item, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                SerializeToJsonStream(item, fs);
                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToJsonStream(this object item, Stream st, bool includeTypeInfo = false)
        {
            DataContractJsonSerializer djs = new DataContractJsonSerializer(item.GetType());

            djs.WriteObject(st, item);
            // The flush pushes the JSON into st, so a file caller can close its layers right away.
            st.Flush();
        }
        public static string SerializeToJsonString(this object obj, bool includeTypeInfo = false)
        {
            MemoryStream ms = new MemoryStream();
            DataContractJsonSerializer djs = new DataContractJsonSerializer(obj.GetType());

            djs.WriteObject(ms, obj);
            string s = Encoding.UTF8.GetString(ms.ToArray());

            if (includeTypeInfo)
            {
                Type ot = obj.GetType();
                AssemblyName assyName = new AssemblyName(ot.Assembly.FullName);

                s += String.Format("/*** {0},{1} */", ot.FullName, assyName.Name);

            }
            ms.Close();
            return s;
        }
        public static void SerializeToXmlFile(this object item, string filename)
        {
            try
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                SerializeToXmlStream(item, fs);
                fs.Flush();
                fs.Close();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public static void SerializeToXmlStream(this object item, Stream st)
        {
            // leaveOpen is true, so closing sw at the end leaves st usable for the gzip, crypto or
            // file layers beneath it.
            using (StreamWriter sw = new StreamWriter(st, Encoding.UTF8, 1024, true))
            {
                XmlSerializer ser = new XmlSerializer(item.GetType());

                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
                // its default xsi and xsd namespace declarations to the root element.
                ns.Add("", "");

                XmlWriterSettings xmlwriterSettings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    Encoding = Encoding.UTF8
                };

                // An XmlWriter over a TextWriter takes its encoding from sw rather than from the
                // settings. Disposing it leaves sw open, so the trailer can still be written after
                // the document.
                using (var xr = XmlWriter.Create(sw, xmlwriterSettings))
                {
                    ser.Serialize(xr, item, ns);
                }
                sw.Flush();
                Type ot = item.GetType();
                AssemblyName assyName = new AssemblyName(ot.Assembly.FullName);
                // The trailer is written after the root element and ends with a newline. For
                // App.Models.Order it is "<!-- App.Models.Order,App.Models -->".
                sw.WriteLine("<!-- {0},{1} -->", ot.FullName, assyName.Name);
                sw.Close();
            }
        } public static string SerializeToXmlString(this object item)
        {

            // A null item gives an empty string here. The other methods throw on null when they
            // call GetType.
            if (item == null)
                return "";

            String s;
            XmlSerializer ser = new XmlSerializer(item.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            // StringWriter reports UTF-16, so the XML declaration reads encoding="utf-16". The
            // result still starts with "<?xml", so IsXml accepts it.
            using (StringWriter sw = new StringWriter())
            {
                ser.Serialize(sw, item, ns);
                sw.Flush();
                Type ot = item.GetType();
                AssemblyName assyName = new AssemblyName(ot.Assembly.FullName);
                sw.Write("<!-- {0},{1} -->", ot.FullName, assyName.Name);
                s = sw.ToString();
                sw.Flush();
            }
            return s;
        }

        /// <summary>
        /// AES is symmetric cipher with same secret for encryption and decryption.
        /// Unsafe version - simply uses SHA-256 for key generation.
        /// It was not proved that such combination is cryptographically safe.
        /// https://security.stackexchange.com/a/82782
        /// </summary>
        /// <param name="aPassphrase">Passphrase used to create encryption/descryption</param>
        /// <returns></returns>
        private static RijndaelManaged AesGenerateKey(string aPassphrase)
        {
            RijndaelManaged rijndaelManaged = new RijndaelManaged();
            SHA256Managed sha256 = new SHA256Managed();
            // A 128-bit block is the AES block size. PKCS7 padding adds 1 to 16 bytes, so 100
            // bytes of compressed input become 112 bytes of ciphertext, and 112 bytes become 128.
            rijndaelManaged.BlockSize = 128;
            rijndaelManaged.FeedbackSize = 128;
            rijndaelManaged.Padding = PaddingMode.PKCS7;
            // With the default 256-bit KeySize this is 32 bytes, the same length as a SHA-256
            // hash. The loop below therefore copies the whole hash into the key.
            byte[] key = new byte[(rijndaelManaged.KeySize / 8)];
            // A 128-bit BlockSize gives a 16-byte IV.
            byte[] iv = new byte[(rijndaelManaged.BlockSize / 8)];
            // The passphrase is UTF-8 encoded and then hashed. A 5-character and a 500-character
            // passphrase both yield 32 bytes, and a null passphrase throws in GetBytes.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(aPassphrase));
            int keyIndex = 0;
            while (keyIndex < (rijndaelManaged.KeySize / 8))
            {
                key[keyIndex] = hash[keyIndex];
                keyIndex++;
            }
            int ivIndex = 0;
            while (ivIndex < (rijndaelManaged.BlockSize / 8))
            {
                iv[ivIndex] = 0;
                ivIndex++;
            }
            // Key and IV are assigned after the sizes are fixed, so the arrays match BlockSize and
            // KeySize when the setters check their lengths.
            rijndaelManaged.Key = key;
            rijndaelManaged.IV = iv;
            return rijndaelManaged;
        }
    }
}
