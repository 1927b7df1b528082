/*
 * Decides whether a scanned or typed string is a phone number, a card number or one of two
 * check-in codes, with each check delegating to its own validator. Only the card check reads
 * remote configuration, and it calls Get on every check, so it uses whatever rule the service
 * returns at that moment.
 */
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Services;
using Plugin.Sdk.Validators;

namespace Plugin.App.Services
{
    /// <summary>
    /// Проверка отсканированных и введённых значений |
    /// Checks scanned and entered values
    /// </summary>
    public class ValidateService : IValidateService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public ValidateService(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
        {
            _configurationService = configurationService;
        }

        /// <inheritdoc />
        public bool Phone(string value) => new PhoneValidator().Validate(value).IsValid;

        /// <summary>
        /// Настройка RangeCountCharCardNumber: "10" - ровно 10 символов, "8-12" - от 8 до 12,
        /// иное значение - регулярное выражение номера карты.
        /// </summary>
        public bool Card(string value)
        {
            // A null setting becomes an empty string. Split then yields one empty part, which
            // fails int parsing, so an unset rule goes to RangeCountCharValidator.
            var rule = _configurationService.Get().RangeCountCharCardNumber?.Trim() ?? string.Empty;
            var bounds = rule.Split('-');
            // One or two numeric parts select the length range: "10" gives bounds 10 and 10, and
            // "8-12" gives 8 and 12. Three or more parts, or any non-numeric part as in "-5" or a
            // pattern, send the whole string to RangeCountCharValidator. Surrounding spaces in a
            // part are accepted by int parsing, so "8 - 12" also counts as a range.
            if (bounds.Length <= 2 && bounds.All(x => int.TryParse(x, out _)))
            {
                return new CardNumberRangeValidator(int.Parse(bounds.First()), int.Parse(bounds.Last()))
                    .Validate(value).IsValid;
            }

            return new RangeCountCharValidator(rule).Validate(value).IsValid;
        }

        /// <inheritdoc />
        public bool QuickCheckin(string value) => new QuickCheckinValidator().Validate(value).IsValid;

        /// <inheritdoc />
        public bool ToppenCheckin(string value) => new ToppenCheckinValidator().Validate(value).IsValid;
    }
}
