/*
 * Checks the XOR checksum of an NMEA-style sentence and returns true for an error: null input,
 * fewer than six characters, an unreadable hex field or a mismatch.
 */
namespace CALLAREL.ACQ.MathFunctions {
    using System;

    public static class DerivedUtilities {
        public static bool CheckSumError(string nmeaMessage) {
            bool result = false;
            const string ASTERISK = "*";

            if (nmeaMessage == null || nmeaMessage.Length < 6) {
                return true;
            }

            try {
                string substring = nmeaMessage.Substring(1);

                // The checksum XORs every character after the start character up to the last
                // asterisk. For example, body "AB" gives 0x41 ^ 0x42 = 0x03, which matches "03".
                // With no asterisk, or one right after the start character, no error is reported.
                int i = substring.LastIndexOf(ASTERISK, StringComparison.Ordinal);
                if (i > 0) {
                    string receivedCheckSum = substring.Substring(i + 1);
                    uint actualCheckSum = Convert.ToUInt32(receivedCheckSum, 16);

                    substring = substring.Substring(0, i);
                    uint checkSum = 0;
                    foreach (char c in substring) {
                        checkSum = checkSum ^ Convert.ToByte(c);
                    }
                    result = (actualCheckSum != checkSum);
                }
                return result;
            } catch (Exception) {
                return true;
            }
        }
    }
}
