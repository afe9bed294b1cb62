using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelreNia;

// Source-generated JSON serializer context for trimming/AOT compatibility.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
)]
// Core model types
[JsonSerializable(typeof(Models.AppSettings))]
[JsonSerializable(typeof(Models.BasicScoreboardSettings))]
[JsonSerializable(typeof(Models.BasicScoreboardGroupSettings))]
[JsonSerializable(typeof(Models.SlideShowList))]
[JsonSerializable(typeof(Models.SlideShowItem))]
[JsonSerializable(typeof(Models.TemplateListFile))]
[JsonSerializable(typeof(Models.TemplateListEntry))]
[JsonSerializable(typeof(Models.DataSourceConfig))]
[JsonSerializable(typeof(Models.ModuleAnimation))]
// Undo/editor types
[JsonSerializable(typeof(Views.BrushData))]
[JsonSerializable(typeof(Views.GradientStopData))]
[JsonSerializable(typeof(Views.UndoState))]
[JsonSerializable(typeof(Views.UndoGroup))]
[JsonSerializable(typeof(Views.UndoModule))]
internal partial class AppJsonContext : JsonSerializerContext { }
