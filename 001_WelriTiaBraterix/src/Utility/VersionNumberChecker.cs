/*
 * Callback type that hands over the latest available version number as a double.
 */
using System.Xml.Serialization;
using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    public delegate void VersionNumberAvailable(double latestVersion);
}
