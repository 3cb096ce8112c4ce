/*
 * Checks bound input by length: when its text length is at or below a table-supplied limit, the
 * starting result is replaced by one carrying a looked-up message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(ResourceTables.GetInt(2) != 0, null);

            // Null counts as empty text, so ToString below cannot throw.
            if (value == null)
            {
                value = string.Empty;
            }
            if (value.ToString().Length <= ResourceTables.GetInt(3))
            {
                result = new ValidationResult(ResourceTables.GetInt(3) != 0, StringLookup.GetString(25374));
            }

            return result;
        }
    }
}
