/*
 * Holds app-wide constants: name and version strings, main window size, locale codes, a separator,
 * two shared JSON serializer settings and integer codes for formats; AppStore declares no members.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RedisAssistant
{
  public class AppStore
  {
  }

  public static class StaticValue
  {
    public const string AppName = "REDIS_ASSISTANT";
    public const string VersionNumber = "1.2.3.2";
    public static readonly string Version = "Build Version 1.2.3.2, build on 2023.11";

    public static readonly int DebugSleep = 1000;
    /// <summary>
    /// Pretty-printed output; both option sets match property names case-insensitively and write
    /// non-ASCII and HTML-sensitive characters without escaping them.
    /// </summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = new()
    {
      WriteIndented = true,
      PropertyNameCaseInsensitive = true,
      Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// Same as JsonSerializerOptions except without indentation, so output is compact single-line
    /// JSON.
    /// </summary>
    public static readonly JsonSerializerOptions UglyJsonSerializerOptions = new()
    {
      WriteIndented = false,
      PropertyNameCaseInsensitive = true,
      Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    public static readonly int MainWindowWidth = 1240;
    public static readonly int MainWindowHeight = 740;

    public static readonly string[] AvailableLocales = new string[] { "zh", "zh-hant", "en" };

    public static readonly string Separator = "-|=|-";

    /// <summary>
    /// Distinct codes 0 through 6, one per format.
    /// </summary>
    public const int Text = 0;
    public const int Json = 1;
    public const int Xml = 2;
    public const int Hex = 3;
    public const int MsgPack = 4;
    public const int Yml = 5;
    public const int GZip = 6;
  }
}
