namespace Privabex.App.Onboarding;

/// <summary>Where a launch goes, and what the launch is holding for.</summary>
public readonly record struct LaunchDecision(LaunchStep Step, LaunchHold Hold = LaunchHold.None);
