/*
 * Round-trip tests for the MelleRix.Common serialization extensions on VersionManifest, through
 * XML, data-contract XML and JSON, as strings, files, streams, and gzip-compressed and encrypted
 * files. Every result is checked by AssertSame against one known manifest. Writing into a folder
 * that does not exist must throw an IOException, and a wrong password must give null. The last two
 * tests read versions.xml in the form the server writes it and check that VersionInfo sorts by
 * version number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelleRix.Common.Extensions;
using MelleRix.Common.Types.Installer;
using Xunit;

namespace RenneDor.Tests
{
    /// <summary>
    /// MelleRix.Common.Extensions, with the installer's own types.
    /// </summary>
    public class SerializationTests : IDisposable
    {
        /// <summary>
        /// A new folder per test instance; the constructor creates it and Dispose deletes it with
        /// everything inside.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "serialization-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The manifest has one value in each field AssertSame checks.
        /// </summary>
        private readonly VersionManifest _manifest = new VersionManifest
        {
            ActiveVersion = "1.1.0.0",
            Testers = new List<string> { "ann" },
            Versions = new List<VersionInfo> { new VersionInfo { Version = "1.1.0.0", ArchiveName = "a.zip", FileSize = 42, FileHash = "h=" } }
        };

        public SerializationTests()
        {
            Directory.CreateDirectory(this._folder);
        }

        public void Dispose()
        {
            Directory.Delete(this._folder, true);
        }

        /// <summary>
        /// Named File, so within this class the helper hides System.IO.File.
        /// </summary>
        private string File(string name) => Path.Combine(this._folder, name);

        private static void AssertSame(VersionManifest manifest)
        {
            Assert.NotNull(manifest);
            Assert.Equal("1.1.0.0", manifest.ActiveVersion);
            Assert.Equal(new[] { "ann" }, manifest.Testers);
            // The three values are joined into one string so a single assertion reports all of
            // them.
            Assert.Equal("a.zip 42 h=", manifest.Versions[0].ArchiveName + " " + manifest.Versions[0].FileSize + " " + manifest.Versions[0].FileHash);
        }

        [Fact]
        public void XmlRoundTripsThroughStringFileAndStream()
        {
            var xml = this._manifest.SerializeToXmlString();
            AssertSame(xml.DeserializeFromXmlString<VersionManifest>());
            // The overload with no type parameter returns an object that must cast to
            // VersionManifest.
            AssertSame((VersionManifest)xml.DeserializeFromXmlString());

            this._manifest.SerializeToXmlFile(this.File("m.xml"));
            AssertSame(this.File("m.xml").DeserializeFromXmlFile<VersionManifest>());
            // The "none" subfolder is never created, and ThrowsAny also accepts subclasses such as
            // DirectoryNotFoundException.
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToXmlFile(this.File("none/m.xml")));

            var stream = new MemoryStream();
            this._manifest.SerializeToXmlStream(stream);
            // The bytes are copied into a new stream so reading starts at position 0 rather than
            // where the writer stopped.
            AssertSame(new MemoryStream(stream.ToArray()).DeserializeFromXmlStream<VersionManifest>());
        }

        [Fact]
        public void DataContractXmlRoundTripsThroughStringAndFile()
        {
            var dc = this._manifest.SerializeToDcXmlString();
            AssertSame(dc.DeserializeFromDcXmlString<VersionManifest>());
            // The data-contract output ends with an XML comment; cut at the last "<!--", it is
            // also read by the plain XML deserializer.
            AssertSame(dc.Substring(0, dc.LastIndexOf("<!--")).DeserializeFromXmlString<VersionManifest>());

            this._manifest.SerializeToDcXmlFile(this.File("m.dc"));
            AssertSame(this.File("m.dc").DeserializeFromDcXmlFile<VersionManifest>());
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToDcXmlFile(this.File("none/m.dc")));
        }

        [Fact]
        public void JsonRoundTripsWithAndWithoutTypeInfo()
        {
            AssertSame(this._manifest.SerializeToJsonString().DeserializeFromJsonString<VersionManifest>());
            // With true the JSON carries type information, so the overload with no type parameter
            // rebuilds the right type, a list of ints as well.
            AssertSame((VersionManifest)DeserializationExtensions.DeserializeFromJsonString(this._manifest.SerializeToJsonString(true)));
            Assert.Equal(new List<int> { 1, 2 }, DeserializationExtensions.DeserializeFromJsonString(new List<int> { 1, 2 }.SerializeToJsonString(true)));

            this._manifest.SerializeToJsonFile(this.File("m.json"));
            AssertSame(this.File("m.json").DeserializeFromJsonFile<VersionManifest>());
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToJsonFile(this.File("none/m.json")));
        }

        [Fact]
        public void CompressedFilesRoundTrip()
        {
            this._manifest.SerializeToCompressedXmlFile(this.File("m.xml.gz"));
            this._manifest.SerializeToCompressedDcXmlFile(this.File("m.dc.gz"));
            this._manifest.SerializeToCompressedJsonFile(this.File("m.json.gz"));

            AssertSame(this.File("m.xml.gz").DeserializeFromCompressedXmlFile<VersionManifest>());
            AssertSame(this.File("m.dc.gz").DeserializeFromCompressedDcXmlFile<VersionManifest>());
            AssertSame(this.File("m.json.gz").DeserializeFromCompressedJsonFile<VersionManifest>());
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedXmlFile(this.File("none/m.xml.gz")));
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedDcXmlFile(this.File("none/m.dc.gz")));
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedJsonFile(this.File("none/m.json.gz")));
        }

        [Fact]
        public void CompressedEncryptedFilesNeedTheirPassword()
        {
            this._manifest.SerializeToCompressedEncryptedXmlFile(this.File("m.xml.enc"), "secret");
            this._manifest.SerializeToCompressedEncryptedDcXmlFile(this.File("m.dc.enc"), "secret");
            this._manifest.SerializeToCompressedEncryptedJsonFile(this.File("m.json.enc"), "secret");

            AssertSame(this.File("m.xml.enc").DeserializeFromCompressedEncryptedXmlFile<VersionManifest>("secret"));
            AssertSame(this.File("m.dc.enc").DeserializeFromCompressedEncryptedDcXmlFile<VersionManifest>("secret"));
            AssertSame(this.File("m.json.enc").DeserializeFromCompressedEncryptedJsonFile<VersionManifest>("secret"));
            // A wrong password must give null rather than throw.
            Assert.Null(this.File("m.xml.enc").DeserializeFromCompressedEncryptedXmlFile<VersionManifest>("wrong"));
            Assert.Null(this.File("m.dc.enc").DeserializeFromCompressedEncryptedDcXmlFile<VersionManifest>("wrong"));
            Assert.Null(this.File("m.json.enc").DeserializeFromCompressedEncryptedJsonFile<VersionManifest>("wrong"));
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedEncryptedXmlFile(this.File("none/m.xml.enc"), "secret"));
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedEncryptedDcXmlFile(this.File("none/m.dc.enc"), "secret"));
            Assert.ThrowsAny<IOException>(() => this._manifest.SerializeToCompressedEncryptedJsonFile(this.File("none/m.json.enc"), "secret"));
        }

        [Fact]
        public void AManifestIsReadFromVersionsXmlAsTheServerSendsIt()
        {
            // Attribute and element names follow the server's versions.xml: active_version,
            // test_version, version entries and testers/loginname.
            var manifest = ("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<version_manifest active_version=\"1.1.0.0\" test_version=\"1.2.0.0\">\n"
                + "  <version version=\"1.0.0.0\" archive_name=\"jobbook-desktop-1.0.0.0.zip\" size=\"2268\" hash=\"I3/4=\" />\n"
                + "  <version version=\"1.1.0.0\" archive_name=\"a.zip\" size=\"42\" hash=\"h=\" />\n"
                + "  <testers><loginname>ann</loginname></testers>\n"
                + "</version_manifest>\n").DeserializeFromXmlString<VersionManifest>();

            Assert.Equal("1.2.0.0", manifest.TestVersion);
            Assert.Equal(2, manifest.Versions.Count);
            // With the first entry removed, the remaining one must match the reference manifest.
            manifest.Versions.RemoveAt(0);
            AssertSame(manifest);
        }

        [Fact]
        public void VersionsOrderByTheirNumbers()
        {
            var versions = new List<VersionInfo> { new VersionInfo { Version = "1.10.0.0" }, new VersionInfo { Version = "1.2.0.0" } };
            versions.Sort();

            Assert.Equal("1.2.0.0", versions[0].Version);
            Assert.Equal(0, new VersionInfo { Version = "1.2.0.0" }.CompareTo(new VersionInfo { Version = "1.2.0.0" }));
            // Versions with a different number of parts still compare: 2.0 is above 1.2.3.4.
            Assert.True(new VersionInfo { Version = "2.0" }.CompareTo(new VersionInfo { Version = "1.2.3.4" }) > 0);
        }
    }
}
