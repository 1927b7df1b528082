/*
 * Validates a binding code after removing newlines: codes starting with "YAQR" must carry a valid
 * phone, and all others must start with "s_p:".
 */
using FluentValidation;
using Plugin.Sdk.Validators;

namespace Plugin.App.Wpf.Validators
{
	/// <summary>
	/// Валидатор для проверки формата кода привязки для поля с ключом "bonus_card_attribute" 
	/// </summary>
	public class QuickCheckinValidator : AbstractValidator<string>
	{
		public QuickCheckinValidator()
		{
			// ApplyConditionTo.CurrentValidator ties each When only to the Must just before it, so
			// NotEmpty and NotNull still apply to every input.
			RuleFor(item => item)
				.NotEmpty().NotNull().Must(BeAValidQuickCheckinJson).When(item => !item.StartsWith("YAQR"), ApplyConditionTo.CurrentValidator)
				.Must(BeAValidYandexQr).When(item => item.StartsWith("YAQR"), ApplyConditionTo.CurrentValidator);
		}

		public FluentValidation.Results.ValidationResult Validate(string context)
		{
			context = context ?? string.Empty;
			context = context.Replace("\n", "");
			return base.Validate(context);
		}

		private bool BeAValidQuickCheckinJson(string json)
		{
			// Обычный код привязки SailPlay
			return json.StartsWith("s_p:");
		}

		private bool BeAValidYandexQr(string code)
		{
			var splitted = code.Split(',');

			// The phone is the third comma-separated part, so "YAQR,a,b" checks "b"; fewer than
			// three parts or a blank third part fails.
			if (!code.StartsWith("YAQR") || splitted.Length < 3 || string.IsNullOrWhiteSpace(splitted[2]))
			{
				return false;
			}

			var phone = splitted[2];

			return new PhoneValidator().Validate(phone).IsValid;
		}
	}
}
