using System.Text.Json.Serialization; // For JsonSerializerContext, JsonSourceGenerationOptions, JsonIgnoreCondition
using SelreNia.Models;                // For your model classes
using SelreNia.Views;                 // For UndoState / UndoGroup / UndoModule (AppJsonContext explicitly serializes these)


namespace SelreNia
{
    // --- JsonSerializerContext for AppSettings etc. ---
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    )]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(BasicScoreboardSettings))]
    [JsonSerializable(typeof(BasicScoreboardGroupSettings))]
    [JsonSerializable(typeof(SlideShowList))]
    [JsonSerializable(typeof(SlideShowItem))]
    [JsonSerializable(typeof(TemplateListFile))]
    [JsonSerializable(typeof(TemplateListEntry))]
    [JsonSerializable(typeof(DataSourceConfig))]
    [JsonSerializable(typeof(ModuleAnimation))]
    [JsonSerializable(typeof(SelreNia.Views.BrushData))]
    [JsonSerializable(typeof(SelreNia.Views.GradientStopData))]
    [JsonSerializable(typeof(UndoState))]
    [JsonSerializable(typeof(UndoGroup))]
    [JsonSerializable(typeof(UndoModule))]
    internal partial class AppJsonContext : JsonSerializerContext
    {
    }
}
