/*
 * Names the three formats an export can target.
 */
namespace HiveCompare.Win.ViewModels;

public enum ExportKind { Markdown, Json, Excel }
