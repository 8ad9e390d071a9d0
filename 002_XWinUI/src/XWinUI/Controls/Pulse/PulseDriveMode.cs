/*
 * Two pulse drive modes: SelfAnimated and LevelDriven.
 */
namespace XWinUI.Controls;

public enum PulseDriveMode
{
    SelfAnimated,
    LevelDriven,
}
