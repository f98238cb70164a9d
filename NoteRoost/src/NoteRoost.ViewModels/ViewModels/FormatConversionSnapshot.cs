/*
 * Immutable value record holding a format mode, content format, formatted content and text.
 */
using Roost.Core.Models;

namespace NoteRoost.ViewModels;

internal sealed record FormatConversionSnapshot(
    NoteFormatMode PriorFormat,
    NoteContentFormat PriorContentFormat,
    string PriorFormattedContent,
    string PriorText);
