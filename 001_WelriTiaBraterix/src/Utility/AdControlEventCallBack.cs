/*
 * Callback type for ad control events, taking no arguments and returning nothing.
 */
namespace WelriTia.Braterix.Utility
{
    public delegate void AdControlEventCallBack();
}
