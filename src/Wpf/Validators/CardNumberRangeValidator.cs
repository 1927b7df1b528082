/*
 * Validates card number strings by length. The parameterless constructor demands exactly 10
 * characters, while the other takes a range whose missing bounds default to 0 and 10.
 */
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
    public class CardNumberRangeValidator : AbstractValidator<string>
    {
        public CardNumberRangeValidator()
        {
            RuleFor(item => item).NotEmpty().NotNull().Length(10);
        }

        public CardNumberRangeValidator(int? minLength, int? maxLength)
        {
            RuleFor(item => item).NotEmpty().NotNull().MinimumLength(minLength ?? 0).MaximumLength(maxLength ?? 10);
        }

        public FluentValidation.Results.ValidationResult Validate(string context)
        {
            // Null becomes an empty string, which then fails NotEmpty.
            context = context ?? string.Empty;
            return base.Validate(context);
        }
    }
}
