namespace SoftwareCommon.Services.Prompt;

/// <summary>
/// Questions and messages for the user; called from any thread.
/// </summary>
public interface IPromptService
{
    bool AskYesNoQuestion(string question);

    void ShowInfo(string message);

    void ShowWarning(string message);

    void ShowError(string message);
}
