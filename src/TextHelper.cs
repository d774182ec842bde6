/*
 * Digit helpers used when normalising identifiers: OnlyNumbers strips everything except 0-9, and
 * the IsNumber overloads test a character or a whole string. Only ASCII 0-9 count, so other
 * Unicode digits are treated as non-digits.
 */
using System.Text;

namespace TakeCareConnector
{
    class TextHelper
    {

        /// <summary>
        /// Null, empty or whitespace-only input yields ""; otherwise, for example, "850101-0000"
        /// yields "8501010000".
        /// </summary>
        public static string OnlyNumbers(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            var sb = new StringBuilder();
            foreach (var c in text)
            {
                if (IsNumber(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// False for null, empty or whitespace-only text and for any string containing a non-digit,
        /// such as " 12" or "1.5".
        /// </summary>
        public static bool IsNumber(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            foreach (var c in text)
            {
                if (!IsNumber(c))
                    return false;
            }
            return true;
        }

        public static bool IsNumber(char c)
        {
            return c == '0' || c == '1' || c == '2' || c == '3' || c == '4' || c == '5' || c == '6' || c == '7' ||
                   c == '8' || c == '9';
        }
    }
}
