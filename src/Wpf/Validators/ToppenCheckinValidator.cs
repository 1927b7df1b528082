using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
	/// <summary>
	/// Валидатор для проверки формата кода привязки для поля с ключом "bonus_card_attribute" 
	/// </summary>
	public class ToppenCheckinValidator : AbstractValidator<string>
	{
		public ToppenCheckinValidator()
		{
			RuleFor(item => item).NotEmpty().NotNull().Must(BeAValidToppenCheckinJson);
		}

		/// <summary>
		/// Null becomes empty so NotEmpty fails instead of throwing. Newlines are stripped first,
		/// so "edqr:\nabc" is checked as "edqr:abc".
		/// </summary>
		public FluentValidation.Results.ValidationResult Validate(string context)
		{
			context = context ?? string.Empty;
			context = context.Replace("\n", "");
			return base.Validate(context);
		}

		private bool BeAValidToppenCheckinJson(string json)
		{
			return json.StartsWith("edqr:");
		}
	}
}
