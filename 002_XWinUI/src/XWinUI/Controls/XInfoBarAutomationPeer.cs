/*
 * Gives XInfoBar an accessibility peer that reports it to UI Automation as a status bar under its
 * own class name.
 */
using Microsoft.UI.Xaml.Automation.Peers;

namespace XWinUI.Controls;

internal sealed class XInfoBarAutomationPeer(XInfoBar owner)
    : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.StatusBar;

    protected override string GetClassNameCore()
        => nameof(XInfoBar);
}
