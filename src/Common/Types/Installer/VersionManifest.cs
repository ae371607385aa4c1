using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelleRix.Common.Types.Installer
{
    /// <summary>
    /// This class holds the manifest information for the installer.
    /// </summary>
    [XmlRoot("version_manifest")]
    [DataContract(Name = "version_manifest")]
    public class VersionManifest
    {
        /// <summary>
        /// RunApp looks up ActiveVersion against VersionInfo.Version by exact string equality, so
        /// "1.2" will not select an entry stored as "1.2.0".
        /// </summary>
        private string _activeVersion = "";
        private string _testVersion = "";
        private List<VersionInfo> _versions = new List<VersionInfo>();
        /// <summary>
        /// Lists start empty, so a manifest built in code, or read by XmlSerializer with an element
        /// absent, never gives null here. DataContractSerializer skips field initializers, so with
        /// that serializer a missing member stays null.
        /// </summary>
        private List<string> _testers = new List<string>();
        /// <summary>
        /// In XML each url list is a wrapper element named with hyphens, such as "prod-urls",
        /// holding "url" children. Scalar values are underscore attributes on the root. Names in
        /// the file must match exactly.
        /// </summary>
        private List<string> _prodUrls = new List<string>();
        private List<string> _testUrls = new List<string>();
        private List<string> _trainingUrls = new List<string>();

        //-------------------------------------------------------------------------------
        #region ---------- getter/setters ----------

        /// <summary>
        /// The current production version.
        /// </summary>
        [XmlAttribute("active_version")]
        [DataMember(Name = "active_version")]
        public string ActiveVersion
        {
            get => this._activeVersion;
            set => this._activeVersion = value;
        }
        /// <summary>
        /// The list of prod urls to try in order.
        /// </summary>
        [XmlArray("prod-urls")]
        [XmlArrayItem("url", typeof(string))]
        [DataMember(Name = "prod-urls")]
        public List<string> ProdUrls
        {
            get => this._prodUrls;
            set => this._prodUrls = value;
        }
        /// <summary>
        /// The list of logins who are supposed to get the test version.
        /// </summary>
        [XmlArray("testers")]
        [XmlArrayItem("loginname", typeof(string))]
        [DataMember(Name = "testers")]
        public List<string> Testers
        {
            get => this._testers;
            set => this._testers = value;
        }
        /// <summary>
        /// The list of test urls to try in order.
        /// </summary>
        [XmlArray("test-urls")]
        [XmlArrayItem("url", typeof(string))]
        [DataMember(Name = "test-urls")]
        public List<string> TestUrls
        {
            get => this._testUrls;
            set => this._testUrls = value;
        }
        /// <summary>
        /// The current test version.
        /// </summary>
        [XmlAttribute("test_version")]
        [DataMember(Name = "test_version")]
        public string TestVersion
        {
            get => this._testVersion;
            set => this._testVersion = value;
        }
        /// <summary>
        /// The list of training urls to try in order.
        /// </summary>
        [XmlArray("training-urls")]
        [XmlArrayItem("url", typeof(string))]
        [DataMember(Name = "training-urls")]
        public List<string> TrainingUrls
        {
            get => this._trainingUrls;
            set => this._trainingUrls = value;
        }
        /// <summary>
        /// The list of versions in the manifest.
        /// </summary>
        [XmlElement("version", typeof(VersionInfo))]
        [DataMember(Name = "versions")]
        public List<VersionInfo> Versions
        {
            // XmlElement puts each <version> directly under the root with no wrapper, unlike the
            // url lists. CleanupFiles keeps only those zips whose name equals some entry's
            // ArchiveName.
            get => this._versions;
            set => this._versions = value;
        }

        #endregion

        #region ---------- methods -----------
        public override string ToString()
        {
            return "Manifest: Active=" + this.ActiveVersion + ", Test=" + this.TestVersion;
        }
        #endregion

    }
}
