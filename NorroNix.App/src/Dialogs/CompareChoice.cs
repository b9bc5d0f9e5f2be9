/*
 * Holds two paths, one labelled older and one newer.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace NorroNix.App.Dialogs;

internal sealed record CompareChoice(string OlderPath, string NewerPath);
