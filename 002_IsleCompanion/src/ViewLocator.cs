using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using IsleCompanion.ViewModels;

namespace IsleCompanion;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param is null)
            return null;

        // Maps a view model name to a view name, for example
        // IsleCompanion.ViewModels.DashboardViewModel to IsleCompanion.Views.DashboardView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Without an assembly-qualified name, only the calling assembly and core library are
        // searched.
        var type = Type.GetType(name);

        if (type != null)
        {
            var control = (Control)Activator.CreateInstance(type)!;
            control.DataContext = param;
            return control;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    /// <summary>
    /// Only view models derived from ViewModelBase are resolved here.
    /// </summary>
    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
