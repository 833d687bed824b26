namespace MultiWan.App.Presentation;

/// <summary>
/// The one action the app offers for the current state.
/// </summary>
public enum PrimaryAction
{
    None,
    Enable,
    Disable,
    Recover
}
