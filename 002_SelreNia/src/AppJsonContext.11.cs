using System.Text.Json;
using System.Text.Json.Serialization;
using SelreNia.Models;
using SelreNia.Views;

namespace SelreNia;

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(BasicScoreboardSettings))]
[JsonSerializable(typeof(BasicScoreboardGroupSettings))]
[JsonSerializable(typeof(SlideShowList))]
[JsonSerializable(typeof(SlideShowItem))]
[JsonSerializable(typeof(TemplateListFile))]
[JsonSerializable(typeof(TemplateListEntry))]
[JsonSerializable(typeof(DataSourceConfig))]
[JsonSerializable(typeof(ModuleAnimation))]
[JsonSerializable(typeof(BrushData))]
[JsonSerializable(typeof(GradientStopData))]
[JsonSerializable(typeof(UndoState))]
[JsonSerializable(typeof(UndoGroup))]
[JsonSerializable(typeof(UndoModule))]
internal partial class AppJsonContext : JsonSerializerContext;
