using System.ComponentModel;
using Avalonia.Controls;
using LorneRa.App.ViewModels.CustomUrls;

namespace LorneRa.App.Views.CustomUrls;

public partial class CustomUrlTokenStepView : UserControl
{
    private CustomUrlTokenStepViewModel? _viewModel;

    public CustomUrlTokenStepView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as CustomUrlTokenStepViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The view model raises these request counters after a paste or a rejected token, so the
        // field takes focus, with the token selected when a new one should replace it.
        switch (args.PropertyName)
        {
            case nameof(CustomUrlTokenStepViewModel.TokenFocusRequest):
                TokenTextBox.Focus();
                break;
            case nameof(CustomUrlTokenStepViewModel.TokenSelectAllRequest):
                TokenTextBox.SelectAll();
                break;
        }
    }
}
