using System.Collections.Generic;
using SelreNia.Models;

namespace SelreNia.Views;

/// <summary>
/// Chart 1.0 설정 창의 전체 데이터 (DataSource + 표시 항목) 바인딩 모델.
/// </summary>
public class ChartSettingsData
{
    /// <summary>데이터 소스 설정</summary>
    public DataSourceConfig Source { get; set; } = new();

    /// <summary>
    /// 결과값 이름 목록 — 각 결과값이 차트 Series 하나에 대응한다.
    /// </summary>
    public List<string> SeriesNames { get; set; } = new();

    /// <summary>
    /// 측정값 그리드.
    /// </summary>
    public List<List<double?>> Series { get; set; } = new();

    /// <summary>차트 배경색 (#AARRGGBB)</summary>
    public string BackgroundColor { get; set; } = "#FFFFFFFF";

    public double LegendFontSize { get; set; } = 18d;
    /// <summary>
    /// Plain string, not validated here, so any text is stored as given; new settings start at
    /// "None".
    /// </summary>
    public string DataAnimType { get; set; } = "None";
    /// <summary>
    /// Not range-checked here, so zero or negative durations are kept as given.
    /// </summary>
    public double DataAnimDuration { get; set; } = 500d;

    /// <summary>
    /// 결과값별 시리즈 색상.
    /// 예: [ "#2563EB", "#14B8A6" ] — Series 순서와 대응.
    /// </summary>
    public List<string> SeriesColors { get; set; } = new();
}
