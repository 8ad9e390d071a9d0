/*
 * Theme choice among Light, Dark and System.
 */
namespace XWinUI.Services;

public enum AppTheme
{
    Light,
    Dark,
    System,
}
