/*
 * Copies a binary error log into managed form. The fifty fixed fields of ErrorLogBin are gathered
 * into an array, and each becomes an ErrorLogEntry whose error is tagged as coming from an Arduino
 * command.
 */
namespace OpticalLaserControl
{
    /// <summary>
    /// The firmware error log decoded from ErrorLogBin: ErrorIndex and the 50 entries in order.
    /// </summary>
    public class ErrorLogList
    {
        public byte ErrorIndex;
        public ErrorLogEntry[] Log = new ErrorLogEntry[50];

        public ErrorLogList(ErrorLogBin b)
        {
            ErrorIndex = b.ErrorIndex;
            // The fields are named one by one in the binary layout, so they are listed here for
            // the loop to index; this list must stay as long as Log.Length.
            ErrorLogEntryBin[] entries =
            {
                b.ele1, b.ele2, b.ele3, b.ele4, b.ele5, b.ele6, b.ele7, b.ele8, b.ele9, b.ele10,
                b.ele11, b.ele12, b.ele13, b.ele14, b.ele15, b.ele16, b.ele17, b.ele18, b.ele19, b.ele20,
                b.ele21, b.ele22, b.ele23, b.ele24, b.ele25, b.ele26, b.ele27, b.ele28, b.ele29, b.ele30,
                b.ele31, b.ele32, b.ele33, b.ele34, b.ele35, b.ele36, b.ele37, b.ele38, b.ele39, b.ele40,
                b.ele41, b.ele42, b.ele43, b.ele44, b.ele45, b.ele46, b.ele47, b.ele48, b.ele49, b.ele50
            };
            for (int i = 0; i < Log.Length; i++)
            {
                FullLaserErrorBin e = entries[i].Error;
                // Err and CLevel are cast as they are, the same decoding GState uses.
                Log[i] = new ErrorLogEntry
                {
                    Index = entries[i].Index,
                    Error = new FullLaserError(LaserErrorSource.ArduinoCmd, (LaserError)e.Err, (ComponentType)e.CLevel, e.Idx)
                };
            }
        }
    }

    /// <summary>
    /// One error log entry.
    /// </summary>
    public struct ErrorLogEntry
    {
        public byte Index;
        public FullLaserError Error;
    }
}
