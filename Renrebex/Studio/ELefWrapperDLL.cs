using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renrebex.Studio
{
    /// <summary>
    /// What the installed licence allows, as read from its attribute list.
    /// </summary>
    public class LefLicenseInfo
    {
        public LefLicenseInfo(IList<tagAttribute> attributes)
        {
            Attributes = attributes;
        }

        public IList<tagAttribute> Attributes { get; }

        /// <summary>
        /// True when an attribute named "automation" has the value 1, true or yes and today lies
        /// within its start and end dates. A missing or unparsable date sets no bound.
        /// </summary>
        public bool SupportsAutomation
        {
            get
            {
                foreach (var attribute in Attributes)
                {
                    if (string.Equals(attribute.name, "automation", StringComparison.OrdinalIgnoreCase) &&
                        IsYes(attribute.value) &&
                        IsWithinDates(attribute.start, attribute.end, DateTime.Today))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private static bool IsYes(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return text == "1" ||
                   string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWithinDates(string start, string end, DateTime today)
        {
            DateTime date;
            if (DateTime.TryParse(start, out date) && today < date.Date)
            {
                return false;
            }

            if (DateTime.TryParse(end, out date) && today > date.Date)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Reads what eLEFWrapper.dll returns. Windows only.
    /// </summary>
    public static class ELefWrapperDLL
    {
        /// <summary>
        /// Reads the native linked list of tagAttribute that starts at head; null when head is
        /// IntPtr.Zero. The list stays owned by the native DLL.
        /// </summary>
        public static LefLicenseInfo GetLicenseInfoFromIntPtr(IntPtr head)
        {
            if (head == IntPtr.Zero)
            {
                return null;
            }

            var attributes = new List<tagAttribute>();
            for (var current = head; current != IntPtr.Zero; )
            {
                var attribute = (tagAttribute)Marshal.PtrToStructure(current, typeof(tagAttribute));
                attributes.Add(attribute);
                current = attribute.next;
            }

            return new LefLicenseInfo(attributes);
        }
    }
}
