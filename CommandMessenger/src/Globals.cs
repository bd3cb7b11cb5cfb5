using System.Globalization;

namespace CommandMessenger
{
    /// <summary>
    /// Globals for CommandMessenger.
    /// </summary>
    public static class Globals {
        /// <summary>
        /// Global culture for consistent number parsing and formatting regardless of system locale.
        /// </summary>
        public static CultureInfo GlobalCulture = new CultureInfo("en-US");
    }
}
