/*
 * Appends timestamped INFO and ERROR lines to desktop.log in the logs folder and also forwards
 * errors to DesktopMonitoring.
 */
namespace TeldaTec
{
    public static class DevLog
    {
        public static void Error(string context, Exception ex)
        {
            Write($"[ERROR] {context}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex}");
            DesktopMonitoring.CaptureException(context, ex);
        }

        public static void Info(string message) => Write("[INFO] " + message);

        private static void Write(string body)
        {
            // The "O" format gives an ISO 8601 round-trip timestamp in UTC.
            string text = $"{DateTime.UtcNow:O} {body}{Environment.NewLine}";
            try
            {
                // The folder is ensured on every write.
                LocalPaths.EnsureCreated();
                File.AppendAllText(Path.Combine(LocalPaths.LogsRoot, "desktop.log"), text);
            }
            catch
            {
                // Logging must never become a second product failure.
            }
        }
    }
}
