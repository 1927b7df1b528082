/*
 * Checks that a string is non-empty and contains a match of the given pattern. Multiline makes ^
 * and $ match at each line, and null is validated as empty.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
	/// <summary>
	/// Валидатор строки определенных символов с определенным количеством символов
	/// </summary>
	public class RangeCountCharValidator : AbstractValidator<string>
	{
		public RangeCountCharValidator(string regEx)
		{
			RuleFor(item => item).NotEmpty().NotNull().Matches(regEx, RegexOptions.Multiline);
		}

		public FluentValidation.Results.ValidationResult Validate(string context)
		{
			context = context ?? string.Empty;
			return base.Validate(context);
		}
	}
}
