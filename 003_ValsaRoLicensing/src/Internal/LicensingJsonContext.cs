using System.Text.Json.Serialization;
namespace ValsaRo.Licensing.Internal;
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(ActivateRequest))]
[JsonSerializable(typeof(CheckinRequest))]
[JsonSerializable(typeof(DeactivateRequest))]
[JsonSerializable(typeof(ApiResponse))]
[JsonSerializable(typeof(LicenseDocument))]
internal sealed partial class LicensingJsonContext : JsonSerializerContext { }
