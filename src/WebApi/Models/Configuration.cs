/*
 * Data contracts for request and response bodies. Json.NET honours the DataMember names, so JSON
 * keys such as update-url and patientid map onto these properties. UpdatePackage parses its
 * version string lazily, and AvailablePackages picks the newest package with a fixed app id.
 */
using System.Runtime.Serialization;

namespace TakeCareConnector.WebApi.Models
{
    [DataContract(Name = "configuration")]
    public class Configuration
    {
        [DataMember(Name = "update-url", IsRequired = false)]
        public string AutoUpdateUrl { get; set; }
    }

    [DataContract(Name = "features")]
    public class Features
    {
        [DataMember(Name = "huh")]
        public bool Huh { get; set; }
    }

    [DataContract(Name = "message")]
    public class Message
    {
        [DataMember(Name = "action", IsRequired = true)]
        public string Action { get; set; }

        [DataMember(Name = "patientid", IsRequired = true)]
        public string PatientId { get; set; }
    }

    [DataContract(Name = "package")]
    public class UpdatePackage
    {
        [DataMember(Name = "appid", IsRequired = true)]
        public string AppId { get; set; }
        [DataMember(Name = "appversion", IsRequired = true)]
        public string AppVersionString { get; set; }
        [DataMember(Name = "url", IsRequired = true)]
        public string DownloadUrl { get; set; }
        private System.Version _appVersion = null;
        /// <summary>
        /// Parsed on first read and cached. A null or malformed string, or one with only a major
        /// part such as "1", makes Version throw, so null is returned and parsing is retried on the
        /// next read.
        /// </summary>
        public System.Version AppVersion
        {
            get
            {
                if (_appVersion != null)
                {
                    return _appVersion;
                }
                try
                {
                    _appVersion = new System.Version(this.AppVersionString);
                }
                catch (System.Exception)
                {
                    _appVersion = null;
                }
                return _appVersion;
            }
        }
    }

    [DataContract(Name = "available-packages")]
    public class AvailablePackages
    {
        [DataMember(Name = "packages", IsRequired = false)]
        public UpdatePackage[] Packages { get; set; }

        /// <summary>
        /// Skips null entries, other app ids (compared ignoring case) and unparsable versions.
        /// Versions compare part by part, so 1.10 beats 1.9, and on a tie the earlier package is
        /// kept. Null Packages, or no match, gives null.
        /// </summary>
        public UpdatePackage GetHighestVersion()
        {
            if (this.Packages == null)
            {
                return null;
            }
            UpdatePackage foundPackage = null;
            foreach (var package in this.Packages)
            {
                if (string.Equals("takecareconnector", package?.AppId, System.StringComparison.InvariantCultureIgnoreCase) && package.AppVersion != null)
                {
                    if (foundPackage == null)
                    {
                        foundPackage = package;
                    }
                    else if (package.AppVersion > foundPackage.AppVersion)
                    {
                        foundPackage = package;
                    }
                }
            }
            return foundPackage;
        }
    }
}
