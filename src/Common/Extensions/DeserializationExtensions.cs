/*
 * Turns files, streams and strings back into objects using DataContractSerializer XML,
 * DataContractJsonSerializer JSON or XmlSerializer XML. Optional GZip decompression and AES
 * decryption can be layered in front of the parser. Each format has a Type-taking method that does
 * the work and a generic wrapper that casts with as T; for file and stream inputs, the wrapper
 * turns any exception into null. Encrypted paths build the cipher from a passphrase through
 * AesGenerateKey, then decrypt, then decompress, then deserialize, so the data must have been
 * compressed before it was encrypted. Untyped string overloads read the target type name from a
 * trailing comment in the text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MelleRix.Common.Extensions
{
    /// <summary>
    /// Error handling differs by format. The DC XML and JSON stream readers print the message to
    /// the console and return null. The XmlSerializer readers throw InvalidOperationException,
    /// which only the file reader and the generic wrappers absorb.
    /// </summary>
    public static class DeserializationExtensions
    {
        /// <summary>
        /// Opens the file read-only, wraps it in a GZip decompressor and hands the decompressed
        /// bytes to DeserializeFromDcXmlStream. That method catches its own errors, so a corrupt
        /// payload yields null, while a missing file throws from the FileStream constructor.
        /// </summary>
        public static object DeserializeFromCompressedDcXmlFile(this string fileName, Type objectType)
        {

            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            var zipStream = new GZipStream(stRead, CompressionMode.Decompress);

            var retVal = DeserializeFromDcXmlStream(zipStream, objectType);

            stRead.Close();

            return retVal;

        }

        /// <summary>
        /// Returns null for a null or empty name before touching the file system, and null for any
        /// exception such as a missing file, so callers get the same result for a missing file and
        /// for bad content.
        /// </summary>
        public static T DeserializeFromCompressedDcXmlFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedDcXmlFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same pipeline as the file variant, but on a caller-supplied stream that must be
        /// positioned at the start of the GZip data. The XmlReader used downstream keeps its
        /// default of not closing its input.
        /// </summary>
        public static object DeserializeFromCompressedDcXmlStream(this Stream st, Type objectType)
        {
            var zipStream = new GZipStream(st, CompressionMode.Decompress);

            var retVal = DeserializeFromDcXmlStream(zipStream, objectType);

            return retVal;

        }

        /// <summary>
        /// Wraps the Type overload and maps any exception to null. Input that is not GZip or not DC
        /// XML also ends as null, because the inner reader already swallows parse errors.
        /// </summary>
        public static T DeserializeFromCompressedDcXmlStream<T>(this Stream st)
            where T : class, new()
        {
            try
            {

                return DeserializeFromCompressedDcXmlStream(st, typeof(T)) as T;

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Layers are read outermost first: AES-decrypt the file bytes with a key and IV derived
        /// from the password, GZip-decompress the result, then parse it as DC XML. The writer must
        /// have serialized, compressed and then encrypted with the same passphrase. A wrong
        /// password shows up as an exception during reading, which DeserializeFromDcXmlStream
        /// catches, giving null. A null password instead throws inside AesGenerateKey, before the
        /// file is opened.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedDcXmlFile(this string fileName, string password, Type objectType)
        {
            RijndaelManaged aesAlg = AesGenerateKey(password);

            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(stRead, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromDcXmlStream(zipStream, objectType);

            stRead.Close();

            return retVal;
        }

        /// <summary>
        /// Null or empty file names give null. A null password or missing file throws inside the
        /// Type overload, and the catch turns that into null as well.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedDcXmlFile<T>(this string filename, string password)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedEncryptedDcXmlFile(filename, password, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stream form of the encrypted DC XML reader. The stream must start at the first cipher
        /// block, because the IV is not read from the data but produced together with the key.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedDcXmlStream(this Stream st, string password, Type objectType)
        {
            RijndaelManaged aesAlg = AesGenerateKey(password);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(st, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromDcXmlStream(zipStream, objectType);

            return retVal;
        }

        /// <summary>
        /// Any exception from key setup or reading becomes null.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedDcXmlStream<T>(this Stream st, string password)
            where T : class, new()
        {
            try
            {

                return DeserializeFromCompressedEncryptedDcXmlStream(st, password, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Generic JSON counterpart of the encrypted file reader; null or empty names and every
        /// exception yield null.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedJsonFile<T>(this string filename, string password)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedEncryptedJsonFile(filename, password, typeof(T)) as T;
            }

            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decrypts, decompresses, then parses with DataContractJsonSerializer. Errors inside the
        /// JSON reader are printed and give null, while failures opening the file or building the
        /// key propagate to the caller.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedJsonFile(this string fileName, string password, Type objectType)
        {
            RijndaelManaged aesAlg = AesGenerateKey(password);


            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(stRead, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromJsonStream(zipStream, objectType);

            stRead.Close();

            return retVal;
        }

        /// <summary>
        /// Exceptions from key setup in the Type overload end here as null.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedJsonStream<T>(this Stream stream, string password)
            where T : class, new()
        {
            try
            {
                return DeserializeFromCompressedEncryptedJsonStream(stream, password, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads AES-encrypted GZip JSON from the stream's current position. A new decryptor is
        /// derived from the password on each call, so no cipher state is shared between calls.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedJsonStream(this Stream stream, string password, Type objectType)
        {

            RijndaelManaged aesAlg = AesGenerateKey(password);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(stream, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromJsonStream(zipStream, objectType);

            return retVal;
        }

        /// <summary>
        /// Null or empty names short-circuit to null; everything else is delegated and any
        /// exception is mapped to null.
        /// </summary>
        public static T DeserializeFromCompressedJsonFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedJsonFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uncompressed-JSON errors are already caught downstream, so only a failure to open the
        /// file escapes this method.
        /// </summary>
        public static object DeserializeFromCompressedJsonFile(this string fileName, Type objectType)
        {
            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            var zipStream = new GZipStream(stRead, CompressionMode.Decompress);

            var retVal = DeserializeFromJsonStream(zipStream, objectType);

            stRead.Close();

            return retVal;
        }

        /// <summary>
        /// Any exception becomes null, matching the other generic stream wrappers.
        /// </summary>
        public static T DeserializeFromCompressedJsonStream<T>(this Stream stream)
            where T : class, new()
        {
            try
            {
                return DeserializeFromCompressedJsonStream(stream, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The caller's stream must begin with GZip data holding UTF-8 JSON for the requested type.
        /// </summary>
        public static object DeserializeFromCompressedJsonStream(this Stream stream, Type objectType)
        {
            var zipStream = new GZipStream(stream, CompressionMode.Decompress);

            var retVal = DeserializeFromJsonStream(zipStream, objectType);

            return retVal;
        }

        /// <summary>
        /// The outer catch covers failures to open the file, so both a missing file and malformed
        /// content return null; parse errors are already printed by the stream reader.
        /// </summary>
        public static object DeserializeFromDcXmlFile(this string filename, Type objectType)
        {
            try
            {
                FileStream st = new FileStream(filename, FileMode.Open, FileAccess.Read);

                var retVal = DeserializeFromDcXmlStream(st, objectType);

                st.Close();

                return retVal;

            }
            catch
            {
                return null;

            }
        }

        /// <summary>
        /// Null or empty names give null without opening anything.
        /// </summary>
        public static T DeserializeFromDcXmlFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;
                return DeserializeFromDcXmlFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, including a document whose root does not match T.
        /// </summary>
        public static T DeserializeFromDcXmlStream<T>(this Stream st)
            where T : class, new()
        {
            try
            {

                return DeserializeFromDcXmlStream(st, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a DataContractSerializer for the requested type and reads through an XmlReader
        /// with default settings, which does not close the input stream. Any exception, including
        /// GZip or decryption failures raised by wrapped streams during the read, is printed and
        /// converted to null. Every compressed or encrypted DC XML path inherits this behaviour.
        /// </summary>
        public static object DeserializeFromDcXmlStream(this Stream st, Type objectType)
        {
            try
            {
                DataContractSerializer ser = new DataContractSerializer(objectType);

                XmlReaderSettings settings = new XmlReaderSettings();

                object retVal = null;
                using (XmlReader r = XmlReader.Create(st, settings))
                {
                    retVal = ser.ReadObject(r);
                }

                return retVal;

            }
            catch (Exception exc)
            {
                Console.Out.WriteLine("Error is " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds the target type in the last XML comment. For text ending in &lt;!-- MyApp.Order,
        /// MyApp --&gt; the name becomes MyApp.Order,MyApp once spaces and the closing marker are
        /// removed. Type.GetType with throwOnError false returns null for unknown names, and a name
        /// without an assembly is searched only in the calling assembly and the core library. The
        /// whole string, comment included, is then parsed, and parse errors are not caught here.
        /// </summary>
        public static object DeserializeFromDcXmlString(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            // Input must begin exactly with the XML declaration; leading whitespace or a byte
            // order mark character makes the method return null.
            if (!xml.StartsWith("<?xml"))
                return null;

            // LastIndexOf picks the final comment, so earlier comments inside the document are
            // ignored; ordinal comparison keeps culture rules away from the marker.
            int ind = xml.LastIndexOf("<!--", StringComparison.Ordinal);

            if (ind < 0)
                return null;

            string typeName = xml.Substring(ind + 4);
            // Removing every space lets the comment be padded freely, but it also removes spaces
            // inside the name, such as those after commas in an assembly-qualified name.
            typeName = typeName.Replace(" ", "");

            typeName = typeName.Replace("-->", "");
            typeName = typeName.Trim();

            Type t = Type.GetType(typeName, false);

            if (t == null)
                return null;

            DataContractSerializer ser = new DataContractSerializer(t);
            // The string is turned into UTF-8 bytes so it can be fed to the stream-based
            // ReadObject.
            MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(xml));

            var retVal = ser.ReadObject(strm);
            strm.Close();

            return retVal;

        }

        /// <summary>
        /// Same prefix check, but the caller names the type, so no trailing comment is needed;
        /// ReadObject exceptions propagate.
        /// </summary>
        public static object DeserializeFromDcXmlString(this string xml, Type objectType)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            if (!xml.StartsWith("<?xml"))
                return null;

            DataContractSerializer ser = new DataContractSerializer(objectType);
            MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(xml));

            var retVal = ser.ReadObject(strm);
            strm.Close();

            return retVal;

        }

        /// <summary>
        /// Unlike the file and stream wrappers, this has no catch. Malformed XML throws to the
        /// caller, while text without the XML declaration returns null.
        /// </summary>
        public static T DeserializeFromDcXmlString<T>(this string xml)
            where T : class, new()
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            return DeserializeFromDcXmlString(xml, typeof(T)) as T;


        }

        /// <summary>
        /// Opens the file and defers to DeserializeFromJsonStream; the outer catch turns failures
        /// to open the file into null, as in the DC XML file reader.
        /// </summary>
        public static object DeserializeFromJsonFile(this string filename, Type objectType)
        {
            try
            {
                FileStream st = new FileStream(filename, FileMode.Open, FileAccess.Read);

                var retVal = DeserializeFromJsonStream(st, objectType);

                st.Close();

                return retVal;

            }
            catch
            {
                return null;

            }
        }

        /// <summary>
        /// Null or empty names give null; every other failure is also mapped to null.
        /// </summary>
        public static T DeserializeFromJsonFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromJsonFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DataContractJsonSerializer reads straight from the stream and does not close it here.
        /// Any exception is printed and null is returned, which is also what the compressed and
        /// encrypted JSON paths produce on bad data or a wrong password.
        /// </summary>
        public static object DeserializeFromJsonStream(this Stream st, Type objectType)
        {
            try
            {
                object retVal = null;

                DataContractJsonSerializer ser = new DataContractJsonSerializer(objectType);

                retVal = ser.ReadObject(st);

                return retVal;

            }
            catch (Exception exc)
            {
                Console.Out.WriteLine("Error is " + exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure.
        /// </summary>
        public static T DeserializeFromJsonStream<T>(this Stream stream)
            where T : class, new()
        {
            try
            {

                return DeserializeFromJsonStream(stream, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        public static object DeserializeFromJsonString(string json)
        {

            if (string.IsNullOrEmpty(json))
                return null;

            int ind = json.LastIndexOf("/***", StringComparison.Ordinal);

            if (ind < 0)
                return null;

            string typeName = json.Substring(ind + 4);
            typeName = typeName.Replace(" ", "");

            typeName = typeName.Replace("*/", "");
            typeName = typeName.Trim();

            json = json.Substring(0, ind);

            Type t = Type.GetType(typeName, false);

            if (t == null)
                return null;

            DataContractJsonSerializer ser = new DataContractJsonSerializer(t);
            MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(json));

            var retVal = ser.ReadObject(strm);
            strm.Close();

            return retVal;

        }

        /// <summary>
        /// The caller supplies the type, so the whole string is parsed as-is with no marker
        /// handling, and a trailing type comment would reach the serializer too.
        /// </summary>
        public static object DeserializeFromJsonString(this string json, Type objectType)
        {

            if (string.IsNullOrEmpty(json))
                return null;


            DataContractJsonSerializer ser = new DataContractJsonSerializer(objectType);
            MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(json));

            var retVal = ser.ReadObject(strm);
            strm.Close();

            return retVal;

        }

        /// <summary>
        /// No catch, so JSON parse errors from the Type overload reach the caller; only null or
        /// empty text returns null.
        /// </summary>
        public static T DeserializeFromJsonString<T>(this string json)
            where T : class, new()
        {

            if (string.IsNullOrEmpty(json))
                return null;

            return DeserializeFromJsonString(json, typeof(T)) as T;
        }

        /// <summary>
        /// Derives the cipher from the passphrase alone: the UTF-8 bytes are hashed with SHA-256,
        /// and the first KeySize/8 bytes become the key. RijndaelManaged defaults to a 256-bit key,
        /// so 32 bytes are copied, exactly the length of the hash. Nothing random enters the
        /// derivation, so the same passphrase always yields the same key and IV, which lets a
        /// reader match the writer's settings. A null passphrase throws from
        /// Encoding.UTF8.GetBytes.
        /// </summary>
        static RijndaelManaged AesGenerateKey(string aPassphrase)
        {
            // Create an instance of Symetric Algorithm. Key and IV is generated automatically.
            RijndaelManaged myRijndael = new RijndaelManaged();
            SHA256Managed sha2 = new SHA256Managed();

            // A 128-bit block makes this AES and sets the IV length to 16 bytes; the feedback size
            // is set to match, and PKCS7 padding is stripped from the final block.
            myRijndael.BlockSize = 128;
            myRijndael.FeedbackSize = 128;
            myRijndael.Padding = PaddingMode.PKCS7;

            int i;

            Byte[] key = new Byte[myRijndael.KeySize / 8];
            Byte[] IV = new Byte[myRijndael.BlockSize / 8];

            Byte[] hash = sha2.ComputeHash(Encoding.UTF8.GetBytes(aPassphrase));

            for (i = 0; i < myRijndael.KeySize / 8; i++)
            {
                key[i] = hash[i];
            }

            // The IV is filled with zeros rather than read from the data, so a writer has to use
            // the same fixed IV.
            for (i = 0; i < myRijndael.BlockSize / 8; i++)
            {
                IV[i] = 0;
            }

            // Assign them to our Symetric Algorithm instance
            myRijndael.Key = key;
            myRijndael.IV = IV;

            return myRijndael;
        }

        /// <summary>
        /// Chooses the serializer from the content. Text containing the DataContract namespace goes
        /// to the DC reader; otherwise the type named in the last comment is loaded and
        /// XmlSerializer is used. Both branches read the type from the trailing comment, so both
        /// need it.
        /// </summary>
        public static object DeserializeFromXmlString(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            if (!xml.StartsWith("<?xml"))
                return null;

            // A check for greater than zero is enough, because the text already starts with the
            // XML declaration, so the namespace can never be at position 0.
            if (xml.IndexOf("http://schemas.datacontract.org") > 0)
                return DeserializeFromDcXmlString(xml);

            int ind = xml.LastIndexOf("<!--", StringComparison.Ordinal);

            if (ind < 0)
                return null;

            string typeName = xml.Substring(ind + 4);
            typeName = typeName.Replace(" ", "");

            typeName = typeName.Replace("-->", "");
            typeName = typeName.Trim();

            Type t = Type.GetType(typeName, false);

            if (t == null)
                return null;

            XmlSerializer ser = new XmlSerializer(t);

            using (StringReader strm = new StringReader(xml))
            {
                try
                {
                    return ser.Deserialize(strm);
                }
                catch (Exception exc)
                {
                    // XmlSerializer reports most failures as an InvalidOperationException whose
                    // inner exception holds the real cause. That inner exception is attached to
                    // the new exception instead of the wrapper.
                    if (exc.InnerException != null)
                        throw new InvalidOperationException("Failed to create object from xml string", exc.InnerException);

                    else throw new InvalidOperationException("Failed to create object from xml string", exc);

                }
            }

        }

        /// <summary>
        /// Typed variant: the caller's type is used in both branches, so no comment marker is
        /// required, and XmlSerializer errors propagate as InvalidOperationException.
        /// </summary>
        public static object DeserializeFromXmlString(this string xml, Type objectType)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            if (!xml.StartsWith("<?xml"))
                return null;

            if (xml.IndexOf("http://schemas.datacontract.org") > 0)
                return DeserializeFromDcXmlString(xml, objectType);

            XmlSerializer ser = new XmlSerializer(objectType);

            using (StringReader strm = new StringReader(xml))
            {
                try
                {
                    return ser.Deserialize(strm);
                }
                catch (Exception exc)
                {
                    if (exc.InnerException != null)
                        throw new InvalidOperationException("Failed to create object from xml string", exc.InnerException);

                    else throw new InvalidOperationException("Failed to create object from xml string", exc);

                }
            }

        }

        /// <summary>
        /// No catch, so exceptions from the Type overload reach the caller.
        /// </summary>
        public static T DeserializeFromXmlString<T>(this string xml)
            where T : class, new()
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            return DeserializeFromXmlString(xml, typeof(T)) as T;
        }

        /// <summary>
        /// Encrypted XmlSerializer path: decrypt, decompress, deserialize. DeserializeFromXmlStream
        /// throws rather than returning null, so failures leave this method as exceptions; the
        /// generic wrapper converts them to null.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedXmlFile(this string fileName, string password, Type objectType)
        {

            RijndaelManaged aesAlg = AesGenerateKey(password);


            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(stRead, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromXmlStream(zipStream, objectType);

            stRead.Close();

            return retVal;
        }

        /// <summary>
        /// Null or empty names and any exception, including a wrong password, give null.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedXmlFile<T>(this string filename, string password)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedEncryptedXmlFile(filename, password, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same layering as the file variant, applied to the caller's stream from its current
        /// position.
        /// </summary>
        public static object DeserializeFromCompressedEncryptedXmlStream(this Stream st, string password, Type objectType)
        {
            RijndaelManaged aesAlg = AesGenerateKey(password);

            // Decrypt
            CryptoStream csDecrypt = new CryptoStream(st, aesAlg.CreateDecryptor(), CryptoStreamMode.Read);

            var zipStream = new GZipStream(csDecrypt, CompressionMode.Decompress);

            var retVal = DeserializeFromXmlStream(zipStream, objectType);

            return retVal;
        }

        /// <summary>
        /// Absorbs the InvalidOperationException raised for bad content and returns null.
        /// </summary>
        public static T DeserializeFromCompressedEncryptedXmlStream<T>(this Stream st, string password)
            where T : class, new()
        {
            try
            {

                return DeserializeFromCompressedEncryptedXmlStream(st, password, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the compressed DC XML and JSON readers, errors here throw
        /// InvalidOperationException from DeserializeFromXmlStream.
        /// </summary>
        public static object DeserializeFromCompressedXmlFile(this string fileName, Type objectType)
        {

            FileStream stRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            var zipStream = new GZipStream(stRead, CompressionMode.Decompress);

            var retVal = DeserializeFromXmlStream(zipStream, objectType);

            stRead.Close();

            return retVal;
        }

        /// <summary>
        /// Null or empty names and every exception yield null.
        /// </summary>
        public static T DeserializeFromCompressedXmlFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromCompressedXmlFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// DeserializeFromXmlStream disposes its StreamReader, which closes the GZip wrapper and
        /// with it the caller's stream.
        /// </summary>
        public static object DeserializeFromCompressedXmlStream(this Stream st, Type objectType)
        {
            var zipStream = new GZipStream(st, CompressionMode.Decompress);

            var retVal = DeserializeFromXmlStream(zipStream, objectType);

            return retVal;

        }

        /// <summary>
        /// Turns the exception thrown for bad GZip or XML into null.
        /// </summary>
        public static T DeserializeFromCompressedXmlStream<T>(this Stream st)
            where T : class, new()
        {
            try
            {

                return DeserializeFromCompressedXmlStream(st, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The outer catch also absorbs the InvalidOperationException thrown by
        /// DeserializeFromXmlStream, so this file reader returns null on any failure.
        /// </summary>
        public static object DeserializeFromXmlFile(this string filename, Type objectType)
        {
            try
            {
                FileStream st = new FileStream(filename, FileMode.Open, FileAccess.Read);

                var retValue = st.DeserializeFromXmlStream(objectType);

                st.Close();

                return retValue;

            }
            catch
            {
                return null;

            }
        }

        /// <summary>
        /// Null or empty names give null without opening anything.
        /// </summary>
        public static T DeserializeFromXmlFile<T>(this string filename)
            where T : class, new()
        {
            try
            {

                if (string.IsNullOrEmpty(filename))
                    return null;

                return DeserializeFromXmlFile(filename, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure; the passed stream is closed either way by the reader
        /// underneath.
        /// </summary>
        public static T DeserializeFromXmlStream<T>(this Stream st)
            where T : class, new()
        {
            try
            {

                return DeserializeFromXmlStream(st, typeof(T)) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the stream as UTF-8 text through a StreamReader and XmlSerializer. Disposing the
        /// reader at the end of the using block also closes the passed-in stream, so callers cannot
        /// reuse it afterwards.
        /// </summary>
        public static object DeserializeFromXmlStream(this Stream st, Type objectType)
        {
            try
            {
                using (StreamReader oStream = new StreamReader(st, Encoding.UTF8))
                {
                    XmlSerializer ser = new XmlSerializer(objectType);

                    var retVal = ser.Deserialize(oStream);

                    oStream.Close();

                    return retVal;
                }

            }
            catch (Exception exc)
            {
                // Passes on the inner cause when present, as in DeserializeFromXmlString, so
                // callers see the underlying error rather than the serializer's generic wrapper.
                if (exc.InnerException != null)
                    throw new InvalidOperationException("Failed to create object from xml string", exc.InnerException);

                else throw new InvalidOperationException("Failed to create object from xml string", exc);

            }
        }


    }
}
