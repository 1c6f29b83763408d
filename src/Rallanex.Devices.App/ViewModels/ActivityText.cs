/*
 * Turns an activity source into the Portuguese label shown beside its log entries, as a converter
 * for Avalonia bindings.
 */
using Avalonia.Data.Converters;
using Rallanex.Devices.Agent;

namespace Rallanex.Devices.App.ViewModels;

/// <summary>O que cada origem do registo chama aos seus registos.</summary>
public static class ActivityText
{
    /// <summary>
    /// Any source without its own case, including values outside the named ones, falls through to
    /// "balança".
    /// </summary>
    public static IValueConverter SourceName { get; } = new FuncValueConverter<ActivitySource, string>(source =>
        source switch
        {
            ActivitySource.Application => "aplicação",
            ActivitySource.Rallanex => "rallanex",
            ActivitySource.Printer => "impressora",
            ActivitySource.Display => "visor",
            _ => "balança",
        });
}
