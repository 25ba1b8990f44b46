/*
 * Holds a product entry read from JSON and wraps it for display with a resolved icon and an
 * Include toggle that notifies bound views on change.
 */
using System.Windows;
using Caliburn.Micro;
using Newtonsoft.Json;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

public class KnownProductDocument
{
    [JsonProperty] public string? DisplayName { get; set; }
    [JsonProperty] public string? SearchString { get; set; }
    [JsonProperty] public string? IconId { get; set; }
}

public class KnownProductViewModel : PropertyChangedBase
{
    private readonly string _iconId;
    /// <summary>
    /// Entries start included.
    /// </summary>
    private bool _include = true;

    public KnownProductViewModel(KnownProductDocument document)
    {
        DisplayName = document.DisplayName;
        SearchString = document.SearchString;
        _iconId = document.IconId ?? string.Empty;
    }

    public string? DisplayName { get; }
    public string? SearchString { get; }

    /// <summary>
    /// Resolved from application resources on each read; when none matches the stored id, the
    /// generic logo resource is used.
    /// </summary>
    public object? ProductIcon => Application.Current.Resources[this._iconId] ?? Application.Current.Resources["GenericAppLogoPath"];
        
        
    public bool Include
    {
        get => _include;
        set => Set(ref _include, value);
    }
}
