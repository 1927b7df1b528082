// Stand-in for the maker's plugin SDK (outside code): formats a phone number for display.
using System.Linq;

namespace Plugin.Sdk.Wpf.Converters.Presenters;

/// <summary>Formats Russian phone numbers for display.</summary>
public class PhonePresenter
{
    /// <summary>
    /// Gives "+7 (999) 123-45-67" for "79991234567", "89991234567", "9991234567" or "+7 999 123 45 67".
    /// Any other value comes back unchanged, and null gives an empty string.
    /// </summary>
    public string Convert(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10)
            digits = "7" + digits;
        else if (digits.Length == 11 && digits[0] == '8')
            digits = "7" + digits.Substring(1);

        if (digits.Length != 11 || digits[0] != '7')
            return phone;

        return $"+7 ({digits.Substring(1, 3)}) {digits.Substring(4, 3)}-{digits.Substring(7, 2)}-{digits.Substring(9, 2)}";
    }
}
