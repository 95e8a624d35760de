/*
 * Compile-time constants for the plugin: a license module id, the iiko user pin, Sentry and other
 * service endpoints, and release and naming strings.
 */
namespace Plugin.Extension
{
    public static class Consts
    {
        public const int PluginLicenseModuleId = 61040018;

        /// <summary>
        /// Выдан iiko в личном кабинете Operator.iiko.ru
        /// </summary>
        public const string IikoUserPin = "YOUR_IIKO_USER_PIN";
        public const string SentryDsn = "https://YOUR_SENTRY_KEY@sentry.vendor.example/33";
        public const string ElkUrl = "https://crm4rest.elk.vendor.example";

        /// <summary>
        /// These are const, so their values are copied into assemblies that use them at compile
        /// time, and changing them means rebuilding those assemblies too.
        /// </summary>
        public const string ReleaseVersion = "2.11.12";

        public const string ReleaseType = "market";

        public const string ProjectName = "iiko-bit";
        public const string SourceName = "plugin";

        public const string PluginName = "Plugin.BeInTouch";
    }
}
