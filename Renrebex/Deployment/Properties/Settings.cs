using System.Collections.Specialized;
using System.Configuration;

namespace Renrebex.Deployment.Properties
{
    /// <summary>
    /// The user's settings: the package folders shown and the recently added ones.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes access to settings values thread-safe, and Default always returns
        /// this one instance.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// No default value is set, so this reads as null until assigned; PackagePathUtils creates
        /// it on first use.
        /// </summary>
        [UserScopedSetting]
        public StringCollection PackageList
        {
            get { return (StringCollection)this["PackageList"]; }
            set { this["PackageList"] = value; }
        }

        [UserScopedSetting]
        public StringCollection RecentPackageList
        {
            get { return (StringCollection)this["RecentPackageList"]; }
            set { this["RecentPackageList"] = value; }
        }

        /// <summary>
        /// True until it is set and saved otherwise.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this["UpgradeRequired"]; }
            set { this["UpgradeRequired"] = value; }
        }
    }
}
