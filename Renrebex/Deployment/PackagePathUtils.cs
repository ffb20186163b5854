/*
 * Persists two string lists in application settings: the ordered package folder list and a recent
 * list capped at 10 entries, newest first. Null lists are created on first add, while lookups and
 * removals treat null as empty. Each change is saved at once; adding a package path already
 * present or removing an absent one skips saving.
 */
#region Using

using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

#endregion

namespace Renrebex.Deployment
{
    /// <summary>
    /// Provides methods and properties for managing Package Paths for the application.
    /// </summary>
    public class PackagePathUtils
    {
        /// <summary>
        /// Replaces the whole list in the given order and always saves; an empty sequence leaves an
        /// empty, non-null list.
        /// </summary>
        public static void SetPackagePaths(IEnumerable<string> paths)
        {
            if (Renrebex.Deployment.Properties.Settings.Default.PackageList == null)
            {
                Renrebex.Deployment.Properties.Settings.Default.PackageList = new StringCollection();
            }
            else
            {
                Renrebex.Deployment.Properties.Settings.Default.PackageList.Clear();
            }

            Renrebex.Deployment.Properties.Settings.Default.PackageList.AddRange(paths.ToArray());

            Renrebex.Deployment.Properties.Settings.Default.Save();
        }

        public static void AddPackagePath(string path)
        {
            if (Renrebex.Deployment.Properties.Settings.Default.PackageList == null)
            {
                Renrebex.Deployment.Properties.Settings.Default.PackageList = new StringCollection();
            }

            // The match is exact and case-sensitive, so paths differing only in letter case are
            // stored twice.
            PackagePathUtils.AddPath(Renrebex.Deployment.Properties.Settings.Default.PackageList, path);
        }

        /// <summary>
        /// Does nothing when the list is null or the path is absent.
        /// </summary>
        public static void RemovePackagePath(string path)
        {
            PackagePathUtils.RemovePath(Renrebex.Deployment.Properties.Settings.Default.PackageList, path);
        }

        public static bool ContainsPackagePath(string path)
        {
            return PackagePathUtils.ContainsPath(Renrebex.Deployment.Properties.Settings.Default.PackageList, path);
        }

        public static void AddRecentPackagePath(string path)
        {
            if (Renrebex.Deployment.Properties.Settings.Default.RecentPackageList == null)
            {
                Renrebex.Deployment.Properties.Settings.Default.RecentPackageList = new StringCollection();
            }

            AddPathAsMruItem(Renrebex.Deployment.Properties.Settings.Default.RecentPackageList, path);
        }

        public static bool ContainsRecentPackagePath(string path)
        {
            return PackagePathUtils.ContainsPath(Renrebex.Deployment.Properties.Settings.Default.RecentPackageList, path);
        }

        private static bool ContainsPath(StringCollection pathList, string path)
        {
            if (pathList == null)
            {
                return false;
            }
            return pathList.Contains(path);
        }

        private static void AddPath(StringCollection pathList, string path)
        {
            if (!pathList.Contains(path))
            {
                pathList.Add(path);
                Renrebex.Deployment.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// With a list a, b, c, adding b gives b, a, c; adding d to a full list of 10 puts d first
        /// and drops the last entry.
        /// </summary>
        private static void AddPathAsMruItem(StringCollection recentPaths, string path)
        {
            if (recentPaths.Contains(path))
            {
                recentPaths.Remove(path);
            }
            recentPaths.Insert(0, path);

            // A loop rather than one removal, so a list already above 10 is trimmed all the way
            // down.
            while (recentPaths.Count > 10)
            {
                recentPaths.RemoveAt(recentPaths.Count - 1);
            }

            Renrebex.Deployment.Properties.Settings.Default.Save();
        }

        private static void RemovePath(StringCollection pathList, string path)
        {
            if (pathList == null)
            {
                return;
            }

            if (pathList.Contains(path))
            {
                pathList.Remove(path);
                Renrebex.Deployment.Properties.Settings.Default.Save();
            }
        }
    }
}
