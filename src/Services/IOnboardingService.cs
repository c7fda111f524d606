namespace Quavimex.Services;

/// <summary>
/// Service for managing the onboarding/welcome experience.
/// </summary>
public interface IOnboardingService
{
    /// <summary>
    /// Checks if the onboarding wizard should be shown.
    /// </summary>
    Task<bool> ShouldShowOnboardingAsync();

    /// <summary>
    /// Shows the onboarding wizard.
    /// </summary>
    Task ShowOnboardingAsync();

    /// <summary>
    /// Marks onboarding as complete.
    /// </summary>
    Task CompleteOnboardingAsync();
}
