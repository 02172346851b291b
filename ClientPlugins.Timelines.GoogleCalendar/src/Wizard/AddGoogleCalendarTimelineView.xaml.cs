/*
 * Code-behind for a wizard view that only loads its XAML, plus a validation rule that reports
 * "Required" for null or empty input.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using System.Windows;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            this.InitializeComponent();
        }
    }
}

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(true, null);

            // Treating null as an empty string lets ToString run without throwing and makes null
            // fail like empty text.
            if (value == null)
                value = string.Empty;

            int minimumStringLength = 0;

            // With a limit of 0, only a zero-length string fails; a single space has length 1 and
            // passes.
            if (value.ToString().Length <= minimumStringLength)
                result = new ValidationResult(false, "Required");

            return result;
        }
    }
}
