/*
 * Serialized by name as Invalid, Valid or Locked through StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.Helpers;

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Invalid,
    Valid,
    Locked
}
