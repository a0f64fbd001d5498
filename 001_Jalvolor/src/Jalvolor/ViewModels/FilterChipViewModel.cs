using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace Jalvolor.ViewModels;

/// <summary>
/// One protocol filter chip; tapping it hands its label to the dashboard, which marks the selection.
/// </summary>
public class FilterChipViewModel : BaseViewModel
{
    private bool _isSelected;

    public FilterChipViewModel(string label, Action<string> onSelected)
    {
        Label = label;
        SelectCommand = new Command(() => onSelected(Label));
    }

    public string Label
    {
        get;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public ICommand SelectCommand
    {
        get;
    }
}
