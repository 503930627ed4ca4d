/*
 * A four-part numeric version value, built either from a dotted string or from four integers.
 * Equality compares all four fields. Ordering is lexicographic over major, minor, build and
 * revision, and every comparison operator is derived from == and <.
 */
using System;
using System.Text;

namespace ZalreTo
{
    public struct AppVersion
    {
        #region Private Vars

        private readonly int _major;
        private readonly int _minor;
        private readonly int _build;
        private readonly int _revision;

        #endregion

        public AppVersion(string version)
        {
            // Null or empty input throws an ArgumentException with no message; other malformed
            // strings fail later, during parsing.
            if (version == null || version.Length == 0)
            {
                throw new ArgumentException();
            }

            _major = Convert.ToInt32(version.Substring(0, version.IndexOf('.')));
            version = version.Remove(0, version.IndexOf('.') + 1);
            _minor = Convert.ToInt32(version.Substring(0, version.IndexOf('.')));
            version = version.Remove(0, version.IndexOf('.') + 1);
            _build = Convert.ToInt32(version.Substring(0, version.IndexOf('.')));
            version = version.Remove(0, version.IndexOf('.') + 1);
            // The whole remainder is parsed as the revision, so "1.2.3.4.5" fails here because
            // "4.5" is not an integer.
            _revision = Convert.ToInt32(version);
        }

        public AppVersion(int major, int minor, int build, int revision)
        {
            _major = major;
            _minor = minor;
            _build = build;
            _revision = revision;
        }

        public static bool operator ==(AppVersion versionToCompare1, AppVersion versionToCompare2) => versionToCompare1._major == versionToCompare2._major
                           && versionToCompare1._minor == versionToCompare2._minor
                           && versionToCompare1._build == versionToCompare2._build
                           && versionToCompare1._revision == versionToCompare2._revision;

        public static bool operator !=(AppVersion versionToCompare1, AppVersion versionToCompare2) => !(versionToCompare1 == versionToCompare2);

        /// <summary>
        /// Greater-than is the less-than test with the operands swapped, so the two operators
        /// cannot disagree.
        /// </summary>
        public static bool operator >(AppVersion versionToCompare1, AppVersion versionToCompare2) => versionToCompare2 < versionToCompare1;

        public static bool operator <(AppVersion versionToCompare1, AppVersion versionToCompare2)
        {
            bool isLesser;

            if (versionToCompare1._major < versionToCompare2._major)
            {
                isLesser = true;
            }
            else if (versionToCompare1._major > versionToCompare2._major)
            {
                isLesser = false;
            }
            else if (versionToCompare1._minor < versionToCompare2._minor)
            {
                isLesser = true;
            }
            else if (versionToCompare1._minor > versionToCompare2._minor)
            {
                isLesser = false;
            }
            else if (versionToCompare1._build < versionToCompare2._build)
            {
                isLesser = true;
            }
            else if (versionToCompare1._build > versionToCompare2._build)
            {
                isLesser = false;
            }
            else if (versionToCompare1._revision < versionToCompare2._revision)
            {
                isLesser = true;
            }
            else if (versionToCompare1._revision > versionToCompare2._revision)
            {
                isLesser = false;
            }
            else
            {
                isLesser = false;
            }

            return isLesser;
        }

        /// <summary>
        /// Defined from &lt; and ==, so the result is consistent with the ordering above.
        /// </summary>
        public static bool operator <=(AppVersion versionToCompare1, AppVersion versionToCompare2) => versionToCompare1 < versionToCompare2 || versionToCompare1 == versionToCompare2;

        public static bool operator >=(AppVersion versionToCompare1, AppVersion versionToCompare2) => versionToCompare1 > versionToCompare2 || versionToCompare1 == versionToCompare2;

        public override readonly bool Equals(object obj) => obj is AppVersion comVersion && this == comVersion;

        public override readonly int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Produces "major.minor.build.revision", the same dotted form the string constructor
        /// parses.
        /// </summary>
        public override readonly string ToString()
        {
            var builder = new StringBuilder();
            _ = builder.AppendFormat("{0}.{1}.{2}.{3}", _major, _minor, _build, _revision);
            return builder.ToString();
        }
    }
}
