/*
 * Holds one release entry (archive name, hash, size and dotted version string) that maps to XML
 * attributes or a data contract, and orders entries by version. CompareTo(object) handles null and
 * identity, then defers to CompareTo(VersionInfo), which does the same checks before
 * CompareVersion compares the dot-separated segments numerically from left to right.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using MelleRix.RenneDor.Extensions;

namespace MelleRix.Common.Types.Installer
{
    /// <summary>
    /// This class has the version information stored in the xml file.
    /// </summary>
    [XmlRoot("version")]
    [DataContract(Name = "version_info")]
    public class VersionInfo : IComparable<VersionInfo>, IComparable
    {
        /// <summary>
        /// Fields start as empty strings and zero, so a freshly constructed instance can be printed
        /// and split without hitting null.
        /// </summary>
        private string _archiveName = "";
        private string _fileHash = "";
        private long _fileSize = 0;
        private string _version = "";

        #region ---------- properties ----------

        /// <summary>
        /// The name of the file containing the version files.
        /// </summary>
        [XmlAttribute("archive_name")]
        [DataMember(Name = "archive_name")]
        public string ArchiveName
        {
            get => this._archiveName;
            set => this._archiveName = value;
        }
        /// <summary>
        /// The hash code of the file.
        /// </summary>
        [XmlAttribute("hash")]
        [DataMember(Name = "hash")]
        public string FileHash
        {
            get => this._fileHash;
            set => this._fileHash = value;
        }
        /// <summary>
        /// The size of the zip file.
        /// </summary>
        [XmlAttribute("size")]
        [DataMember(Name = "size")]
        public long FileSize
        {
            get => this._fileSize;
            set => this._fileSize = value;
        }
        /// <summary>
        /// The version number. Should be in the format 1.2.3.0.
        /// </summary> 
        [XmlAttribute("version")]
        [DataMember(Name = "version")]
        public string Version
        {
            get => this._version;
            set => this._version = value;
        }

        #endregion

        #region ---------- public ----------

        /// <summary>
        /// A null other sorts before this instance, so a non-null entry always compares greater
        /// than null.
        /// </summary>
        public int CompareTo(VersionInfo other)
        {
            if (ReferenceEquals(this, other)) return 0;

            if (other is null)
            {
                return 1;
            }

            return this.CompareVersion(other);
        }
        /// <summary>
        /// Anything that is not a VersionInfo throws instead of producing an ordering.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return 1;
            }
            if (ReferenceEquals(this, obj))
            {
                return 0;
            }

            return obj is VersionInfo other
                ? this.CompareTo(other)
                : throw new ArgumentException("Object must be of type VersionInfo");
        }

        public override string ToString()
        {
            return "Version=" + this.Version + " Archive=" + this.ArchiveName;
        }

        #endregion

        #region ---------- private ----------
        /// <summary>
        /// Compares segment by segment and stops at the first difference. For example, "1.2.10"
        /// against "1.2.9" gives 10 &gt; 9 and returns 1, so ordering is numeric and not by text.
        /// </summary>
        private int CompareVersion(VersionInfo other)
        {
            var split = this.Version.Split('.');
            var otherSplit = other.Version.Split('.');
            for (var i = 0; i < split.Length && i < otherSplit.Length; ++i)
            {
                var left = split[i].ToInt32();
                var right = otherSplit[i].ToInt32();
                if (left < right) return -1;
                if (left > right) return 1;
            }
            // When every shared segment is equal, the string with more segments is greater. For
            // example, "1.2" against "1.2.0" returns -1.
            return split.Length.CompareTo(otherSplit.Length);
        }
        #endregion

    }
}
