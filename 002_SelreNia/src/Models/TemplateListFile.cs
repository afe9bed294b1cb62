using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SelreNia.Services;

namespace SelreNia.Models
{
    /// <summary>
    /// Один шаблон в списке воспроизведения: путь к файлу шаблона,
    /// свой источник данных и строка Excel.
    /// </summary>
    public class TemplateListEntry
    {
        public string TemplatePath { get; set; }
        public DataSourceConfig DataSource { get; set; }
        public int ExcelRow { get; set; }   // только для источника Excel
    }

    public class TemplateListFile
    {
        public List<TemplateListEntry> Entries { get; set; } = new();

        // Сессионный список мультиплеера.
        public static string AutoSessionPath => Path.Combine(AppPaths.BaseDir, "selrenia_multiplayer.vutemplatelist");

        /// <summary>Сохранить список в файл. При ошибке записи молча пропустить.</summary>
        public void Save(string filePath)
        {
            // Every exception is swallowed, so the caller gets no sign that the file was not
            // written.
            try
            {
                string json = JsonSerializer.Serialize(this, AppJsonContext.Default.TemplateListFile);
                File.WriteAllText(filePath, json);
            }
            catch
            {
            }
        }

        /// <summary>Загрузить список из файла. При ошибке вернуть пустой список.</summary>
        public static TemplateListFile Load(string filePath)
        {
            // A missing file, a read or parse error and a JSON null all give an empty list, so an
            // empty result does not tell a failure from a saved empty list.
            try
            {
                if (!File.Exists(filePath)) return new TemplateListFile();
                var raw = File.ReadAllText(filePath);
                var loaded = JsonSerializer.Deserialize(raw, AppJsonContext.Default.TemplateListFile);
                return loaded ?? new TemplateListFile();
            }
            catch
            {
                return new TemplateListFile();
            }
        }
    }
}
