/*
 * Holds one suggestion read from JSON and renders it as task-box text and a hover tip adding the
 * non-empty how and safe notes.
 */
using System.Linq;
using System.Text.Json.Serialization;
namespace GALRANO.Host;

// ─────────────────────────────────────────────
//  Pitch — 结构化输出
//  操作类：verb + obj + result
//  反馈类：verb(评级) + obj(对象) + result(一句话)
// ─────────────────────────────────────────────
public sealed class Pitch
{
    /// <summary>
    /// Keys absent from the JSON keep these empty defaults.
    /// </summary>
    [JsonPropertyName("verb")]   public string Verb   { get; set; } = "";
    [JsonPropertyName("obj")]    public string Obj    { get; set; } = "";
    [JsonPropertyName("result")] public string Result { get; set; } = "";
    [JsonPropertyName("how")]    public string How    { get; set; } = "";
    [JsonPropertyName("safe")]   public string Safe   { get; set; } = "";

    /// <summary>
    /// Only verb and obj are required; otherwise Text and Tip are empty.
    /// </summary>
    public bool Valid => Verb.Length > 0 && Obj.Length > 0;

    // 任务框 / 片语气泡
    public string Text => Valid ? $"【{Verb}】{Obj} → {Result}" : "";

    // 悬浮详情
    public string Tip => Valid
        ? Text + "\n" + string.Join(" · ",
            new[] { How, Safe }.Where(s => s.Length > 0))
        : "";
}
