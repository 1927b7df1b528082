using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Plugin.App.Models.Vtb
{
    /// <summary>
    /// Чем гость идентифицируется при чекине
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), true)]
    public enum CheckinIdentifierType
    {
        Phone,
        Card
    }
}
