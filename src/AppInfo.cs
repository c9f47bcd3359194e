using System;
using System.Reflection;

namespace TalnoTec
{
    public static class AppInfo
    {
        #region Fields
        #region Public
        public const string Version = "1.1.8.0";
        #endregion
        #endregion

        #region Properties
        #region Public
        /// <summary>
        /// Gets the version of the application at runtime.
        /// </summary>
        public static System.Version Current
        {
            get
            {
                // Reads the assembly version, which can differ from the Version constant.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Gets displayable version of the application. Ignores the revision number.
        /// </summary>
        public static string Display
        {
            get
            {
                System.Version v = Current;

                if (v.Revision == 0)
                    return string.Format("{0}.{1}.{2}",
                        v.Major,
                        v.Minor,
                        v.Build);

                return v.ToString();
            }
        }
        #endregion
        #endregion
    }
}
