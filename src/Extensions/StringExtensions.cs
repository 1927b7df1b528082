/*
 * Cleans input text: strips configured characters from scanned codes and reduces phone numbers to
 * their digits.
 */
using System.Linq;
using Plugin.App.Models.Configs;

namespace Plugin.App.Extensions
{
	public static class StringExtensions
	{
		/// <summary>
		/// Each setting is a set of characters trimmed repeatedly, e.g. start ";" and end "?" turn
		/// ";;123?" into "123". Blank input, a null rule or blank settings return source unchanged.
		/// </summary>
		public static string UseScanRule(this string source, SailPlayPluginConfig config)
		{
			if (string.IsNullOrWhiteSpace(source))
			{
				return source;
			}
			
			if (config.ScanRule == null)
			{
				return source;
			}
			
			if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharStart))
			{
				source = source.TrimStart(config.ScanRule.TrimCharStart.ToCharArray());
			}

			if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharEnd))
			{
				source = source.TrimEnd(config.ScanRule.TrimCharEnd.ToCharArray());
			}

			return source;
		}
		
		public static string NormalizePhoneNumber(this string phoneNumber)
		{
			if (string.IsNullOrWhiteSpace(phoneNumber))	return string.Empty;
			
			// Keeps any Unicode decimal digit, so "+1 (555) 01-02" becomes "15550102"; blank input
			// gives an empty string, not null.
			return new string(phoneNumber.Where((c, idx) => char.IsDigit(c)).ToArray());
		}
	}
}
