/*
 * Classifies the running Windows Phone OS release from Environment.OSVersion. The constructor
 * reads the version and platform once. GetID maps them onto WindowsPhoneVersion by major 7, then
 * minor number and build ranges; anything unrecognised becomes Unknonwn. IsNodo, IsMango and
 * ToString all derive from that stored result.
 */
namespace WelriTia.Utility
{
    using System;

    /// <summary>
    /// Values are ordered by release, which the range comparison in IsNodo depends on.
    /// </summary>
    public enum WindowsPhoneVersion
    {
        Unknonwn = -1,
        Emulator = 0,
        OriginalPublicRelease = 1,
        PreNodo = 2,
        Nodo = 3,
        NodoWithSecurityUpdate = 4,
        Mango = 5
    }

    public class WindowsPhoneVersionHelper
    {
        // Workaround, as currently we can not use "3.7" and 3.7.70390 in switch-case and enum values
        private const int MINOR_ORIGINAL = 0;
        private const int MINOR_MANGO = 1;
        private const int BUILD_EMULATOR = 7003;
        private const int BUILD_ORIGINAL_PUBLIC_RELEASE = 7004;
        private const int BUILD_PRE_NODO = 7008;
        private const int BUILD_NODO = 7390;
        private const int BUILD_NODO_WITH_SECURITY_UPDATE = 7392;
        /// <summary>
        /// Only the branch for minors other than 0 and 1 uses this bound.
        /// </summary>
        private const int BUILD_MANGO_RTW = 7712;

        private readonly PlatformID platformID;
        private static WindowsPhoneVersionHelper _instance;

        public Version Number
        {
            get;
            private set;
        }

        public WindowsPhoneVersion ID
        {
            get;
            private set;
        }

        /// <summary>
        /// Created on first read and then reused, though the public constructor still allows
        /// separate instances.
        /// </summary>
        public static WindowsPhoneVersionHelper SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WindowsPhoneVersionHelper();
                }

                return _instance;
            }
        }

        public WindowsPhoneVersionHelper()
        {
            this.Number = Environment.OSVersion.Version;
            this.platformID = Environment.OSVersion.Platform;

            this.ID = this.GetID();
        }

        private WindowsPhoneVersion GetID()
        {
            // Any platform other than WinCE, or a missing version, is Unknonwn whatever the
            // numbers.
            if (this.Number == null || this.platformID != PlatformID.WinCE)
            {
                return WindowsPhoneVersion.Unknonwn;
            }

            if (this.Number.Major == 7)
            {
                if (this.Number.Minor == WindowsPhoneVersionHelper.MINOR_ORIGINAL)
                {
                    int build = this.Number.Build;

                    // Each build range includes its lower bound and excludes its upper one: e.g.
                    // 7.0.7390 is Nodo and 7.0.7392 is NodoWithSecurityUpdate. A build below 7003
                    // matches no branch and ends as Unknonwn.
                    if (build >= BUILD_EMULATOR && build < BUILD_ORIGINAL_PUBLIC_RELEASE)
                    {
                        return WindowsPhoneVersion.Emulator;
                    }
                    else if (build >= BUILD_ORIGINAL_PUBLIC_RELEASE && build < BUILD_PRE_NODO)
                    {
                        return WindowsPhoneVersion.OriginalPublicRelease;
                    }
                    else if (build >= BUILD_PRE_NODO && build < BUILD_NODO)
                    {
                        return WindowsPhoneVersion.PreNodo;
                    }
                    else if (build >= BUILD_NODO && build < BUILD_NODO_WITH_SECURITY_UPDATE)
                    {
                        return WindowsPhoneVersion.Nodo;
                    }
                    else if (build >= BUILD_NODO_WITH_SECURITY_UPDATE)
                    {
                        return WindowsPhoneVersion.NodoWithSecurityUpdate;
                    }
                }
                else if (this.Number.Minor == WindowsPhoneVersionHelper.MINOR_MANGO)
                {
                    // Minor 1 is Mango whatever the build.
                    return WindowsPhoneVersion.Mango;
                }
                else
                {
                    // Any other minor is classified by build alone, with one more range: e.g. 7.10
                    // with a build of 7712 or above is Mango.
                    int build = this.Number.Build;

                    if (build >= BUILD_EMULATOR && build < BUILD_ORIGINAL_PUBLIC_RELEASE)
                    {
                        return WindowsPhoneVersion.Emulator;
                    }
                    else if (build >= BUILD_ORIGINAL_PUBLIC_RELEASE && build < BUILD_PRE_NODO)
                    {
                        return WindowsPhoneVersion.OriginalPublicRelease;
                    }
                    else if (build >= BUILD_PRE_NODO && build < BUILD_NODO)
                    {
                        return WindowsPhoneVersion.PreNodo;
                    }
                    else if (build >= BUILD_NODO && build < BUILD_NODO_WITH_SECURITY_UPDATE)
                    {
                        return WindowsPhoneVersion.Nodo;
                    }
                    else if (build >= BUILD_NODO_WITH_SECURITY_UPDATE && build < BUILD_MANGO_RTW)
                    {
                        return WindowsPhoneVersion.NodoWithSecurityUpdate;
                    }
                    else if (build >= BUILD_MANGO_RTW)
                    {
                        return WindowsPhoneVersion.Mango;
                    }
                }
            }

            // Reached for a major other than 7 or a build below every range.
            return WindowsPhoneVersion.Unknonwn;
        }

        public override string ToString()
        {
            // Gives the enum name, a semicolon, then the full version number.
            return this.ID + ";" + this.Number;
        }

        public bool IsNodo
        {
            get
            {
                // True for Nodo and NodoWithSecurityUpdate only; Unknonwn (-1) and Mango fall
                // outside the range.
                return this.ID >= WindowsPhoneVersion.Nodo && this.ID < WindowsPhoneVersion.Mango;
            }
        }

        public bool IsMango
        {
            get
            {
                return this.ID == WindowsPhoneVersion.Mango;
            }
        }
    }
}
