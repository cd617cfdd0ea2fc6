/*
 * Holds an optional lower and upper version bound and tests whether a version falls inside them,
 * with a missing bound leaving that side open.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class VersionRange
    {
        public Version UpperLimit;
        public Version LowerLimit;

        /// <summary>
        /// Blank strings leave a bound open; if either string fails to parse, both bounds are
        /// cleared and the range accepts any version.
        /// </summary>
        public VersionRange(string lower, string upper)
        {
            try
            {
                LowerLimit = string.IsNullOrWhiteSpace(lower) ? null : new Version(lower);
                UpperLimit = string.IsNullOrWhiteSpace(upper) ? null : new Version(upper);
            }
            catch (Exception)
            {
                LowerLimit = null;
                UpperLimit = null;
            }
        }

        public VersionRange(Version lower, Version upper)
        {
            LowerLimit = lower;
            UpperLimit = upper;
        }

        /// <summary>
        /// An unparsable version string is logged and treated as inside the range.
        /// </summary>
        public bool Compare(string version)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

            bool ret = true;
            try
            {
                ret = Compare(new Version(version));
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, "Compare");
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret.ToString());

            return ret;
        }
        /// <summary>
        /// Both bounds are inclusive: with a range of 10.0 to 10.0.19045, 10.0.19045 passes and
        /// 10.0.22000 fails.
        /// </summary>
        public bool Compare(Version version)
        {
            Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null);

            bool ret = true;

            if (LowerLimit != null && version < LowerLimit)
            {
                ret = false;
            }

            if (UpperLimit != null && version > UpperLimit)
            {
                ret = false;
            }

            Log.Write(LogLevels.Debug, LogTypes.Exit, 0, ret.ToString());

            return ret;
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}", LowerLimit, UpperLimit);
        }

    }
}
