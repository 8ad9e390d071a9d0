/*
 * Selects between scale and opacity animation effects for a button.
 */
namespace XWinUI.Controls;

public enum ButtonAnimationMode
{
    ScaleEffect,
    OpacityEffect,
}
