// Stand-in for the maker's plugin SDK (Plugin.Sdk): its phone number validator.
using FluentValidation;

namespace Plugin.Sdk.Validators
{
    /// <summary>
    /// A Russian phone number in any usual form: 11 digits starting with 7 or 8, an optional leading
    /// plus, spaces, hyphens and brackets between them (e.g. "+7 (912) 345-67-89").
    /// </summary>
    public class PhoneValidator : AbstractValidator<string>
    {
        public const string Pattern = @"^\+?[78][\s\-()]*(\d[\s\-()]*){10}$";

        public PhoneValidator()
        {
            RuleFor(item => item).NotEmpty().Matches(Pattern);
        }

        /// <summary>Validates the value; null counts as empty.</summary>
        public FluentValidation.Results.ValidationResult Validate(string value) => base.Validate(value ?? string.Empty);
    }
}
