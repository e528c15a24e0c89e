/*
 * Base for each step of the custom URL flow. It holds the title, description and continue label,
 * and exposes virtual flags that subclasses override to change the header, the footer and whether
 * the user may continue.
 */
namespace LorneRa.App.ViewModels.CustomUrls;

public abstract class CustomUrlStepViewModel : ViewModelBase
{
    private string _title;
    private string _description;
    private string _continueText;

    protected CustomUrlStepViewModel(string title, string description, string continueText = "Continue")
    {
        _title = title;
        _description = description;
        _continueText = continueText;
    }

    public string Title
    {
        get => _title;
        protected set => SetProperty(ref _title, value);
    }

    public string Description
    {
        get => _description;
        protected set => SetProperty(ref _description, value);
    }

    public string ContinueText
    {
        get => _continueText;
        protected set => SetProperty(ref _continueText, value);
    }

    public virtual bool ShowHeaderDescription => true;

    public virtual bool ShowFooterActions => true;

    /// <summary>
    /// Subclasses that override this with state-dependent logic call NotifyCanContinueChanged,
    /// because a computed property raises no change event itself.
    /// </summary>
    public virtual bool CanContinue => false;

    protected void NotifyCanContinueChanged()
    {
        OnPropertyChanged(nameof(CanContinue));
    }
}
