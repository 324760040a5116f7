using System.Windows;

namespace SoftwareCommon.Services.Prompt;

/// <summary>
/// Shows prompts as message boxes captioned with the application name. Devices and the startup
/// worker call it from their own threads, so the box is shown on the UI thread and the caller
/// waits for it to close.
/// </summary>
public class DialogPromptService : IPromptService
{
    private readonly string _title;

    public DialogPromptService(string title)
    {
        _title = title;
    }

    public bool AskYesNoQuestion(string question)
        => Show(question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void ShowInfo(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowWarning(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowError(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Error);

    private MessageBoxResult Show(string message, MessageBoxButton button, MessageBoxImage image)
    {
        MessageBoxResult ShowMessageBox() => MessageBox.Show(message, _title, button, image);

        // Before the application exists (startup), the box is shown on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher == null ? ShowMessageBox() : dispatcher.Invoke(ShowMessageBox);
    }
}
