#pragma warning disable CS0618 // Type or member is obsolete
using System;
using System.Collections.Generic;


namespace Ralsaro.Ralsaro_XamlTypeInfo
{
    partial class XamlTypeInfoProvider
    {
        List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> xamlMetaDataProviders = new List<Microsoft.UI.Xaml.Markup.IXamlMetadataProvider>();;
                    Microsoft.UI.Xaml.Markup.IXamlMetadataProvider xmdp;
                    xmdp = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    xamlMetaDataProviders.Add(xmdp);

                    xmdp = new global::XWinUI.XWinUI_XamlTypeInfo.XamlMetaDataProvider();
                    xamlMetaDataProviders.Add(xmdp);
                    _otherProviders = xamlMetaDataProviders;
                }
                return _otherProviders;
            }
        }

        global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType incompleteXamlType = null;
            foreach (Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                foundXamlType = p.GetXamlType(typeName);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    incompleteXamlType = foundXamlType;
                }
            }
            return incompleteXamlType;
        }

        global::Microsoft.UI.Xaml.Markup.IXamlType CheckOtherMetadataProvidersForType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType foundXamlType = null;
            global::Microsoft.UI.Xaml.Markup.IXamlType incompleteXamlType = null;
            foreach (Microsoft.UI.Xaml.Markup.IXamlMetadataProvider p in OtherProviders)
            {
                foundXamlType = p.GetXamlType(type);
                if (foundXamlType != null)
                {
                    if (foundXamlType.IsConstructible)
                    {
                        return foundXamlType;
                    }
                    incompleteXamlType = foundXamlType;
                }
            }
            return incompleteXamlType;
        }

// Property Provider: get for 'M_Window' on type 'MvxAdapter.Core.WinUIApplication'
object get_0_WinUIApplication_M_Window(object instance)
{
    return ((global::MvxAdapter.Core.WinUIApplication)instance).M_Window;
}

// Property Provider: get for 'MainWindow' on type 'MvvmCross.Platforms.WinUi.Views.MvxApplication'
object get_1_MvxApplication_MainWindow(object instance)
{
    return ((global::MvvmCross.Platforms.WinUi.Views.MvxApplication)instance).MainWindow;
}

// Property Provider: get for 'UseCompactResources' on type 'Microsoft.UI.Xaml.Controls.XamlControlsResources'
object get_2_XamlControlsResources_UseCompactResources(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
}

// Property Provider: set for 'UseCompactResources' on type 'Microsoft.UI.Xaml.Controls.XamlControlsResources'
void set_2_XamlControlsResources_UseCompactResources(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)Value;
}

// Property Provider: get for 'Kind' on type 'Microsoft.UI.Xaml.Media.MicaBackdrop'
object get_3_MicaBackdrop_Kind(object instance)
{
    return ((global::Microsoft.UI.Xaml.Media.MicaBackdrop)instance).Kind;
}

// Property Provider: set for 'Kind' on type 'Microsoft.UI.Xaml.Media.MicaBackdrop'
void set_3_MicaBackdrop_Kind(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Media.MicaBackdrop)instance).Kind = (global::Microsoft.UI.Composition.SystemBackdrops.MicaKind)Value;
}

// Property Provider: get for 'TopLeft' on type 'Microsoft.UI.Xaml.CornerRadius'
object get_4_CornerRadius_TopLeft(object instance)
{
    return ((global::Microsoft.UI.Xaml.CornerRadius)instance).TopLeft;
}

// Property Provider: set for 'TopLeft' on type 'Microsoft.UI.Xaml.CornerRadius'
void set_4_CornerRadius_TopLeft(object instance, object Value)
{
    global::Microsoft.UI.Xaml.CornerRadius valueAsStruct = (global::Microsoft.UI.Xaml.CornerRadius)instance;
    valueAsStruct.TopLeft = (double)Value;
}

// Property Provider: get for 'TopRight' on type 'Microsoft.UI.Xaml.CornerRadius'
object get_5_CornerRadius_TopRight(object instance)
{
    return ((global::Microsoft.UI.Xaml.CornerRadius)instance).TopRight;
}

// Property Provider: set for 'TopRight' on type 'Microsoft.UI.Xaml.CornerRadius'
void set_5_CornerRadius_TopRight(object instance, object Value)
{
    global::Microsoft.UI.Xaml.CornerRadius valueAsStruct = (global::Microsoft.UI.Xaml.CornerRadius)instance;
    valueAsStruct.TopRight = (double)Value;
}

// Property Provider: get for 'BottomRight' on type 'Microsoft.UI.Xaml.CornerRadius'
object get_6_CornerRadius_BottomRight(object instance)
{
    return ((global::Microsoft.UI.Xaml.CornerRadius)instance).BottomRight;
}

// Property Provider: set for 'BottomRight' on type 'Microsoft.UI.Xaml.CornerRadius'
void set_6_CornerRadius_BottomRight(object instance, object Value)
{
    global::Microsoft.UI.Xaml.CornerRadius valueAsStruct = (global::Microsoft.UI.Xaml.CornerRadius)instance;
    valueAsStruct.BottomRight = (double)Value;
}

// Property Provider: get for 'BottomLeft' on type 'Microsoft.UI.Xaml.CornerRadius'
object get_7_CornerRadius_BottomLeft(object instance)
{
    return ((global::Microsoft.UI.Xaml.CornerRadius)instance).BottomLeft;
}

// Property Provider: set for 'BottomLeft' on type 'Microsoft.UI.Xaml.CornerRadius'
void set_7_CornerRadius_BottomLeft(object instance, object Value)
{
    global::Microsoft.UI.Xaml.CornerRadius valueAsStruct = (global::Microsoft.UI.Xaml.CornerRadius)instance;
    valueAsStruct.BottomLeft = (double)Value;
}

// Property Provider: get for 'Left' on type 'Microsoft.UI.Xaml.Thickness'
object get_8_Thickness_Left(object instance)
{
    return ((global::Microsoft.UI.Xaml.Thickness)instance).Left;
}

// Property Provider: set for 'Left' on type 'Microsoft.UI.Xaml.Thickness'
void set_8_Thickness_Left(object instance, object Value)
{
    global::Microsoft.UI.Xaml.Thickness valueAsStruct = (global::Microsoft.UI.Xaml.Thickness)instance;
    valueAsStruct.Left = (double)Value;
}

// Property Provider: get for 'Top' on type 'Microsoft.UI.Xaml.Thickness'
object get_9_Thickness_Top(object instance)
{
    return ((global::Microsoft.UI.Xaml.Thickness)instance).Top;
}

// Property Provider: set for 'Top' on type 'Microsoft.UI.Xaml.Thickness'
void set_9_Thickness_Top(object instance, object Value)
{
    global::Microsoft.UI.Xaml.Thickness valueAsStruct = (global::Microsoft.UI.Xaml.Thickness)instance;
    valueAsStruct.Top = (double)Value;
}

// Property Provider: get for 'Right' on type 'Microsoft.UI.Xaml.Thickness'
object get_10_Thickness_Right(object instance)
{
    return ((global::Microsoft.UI.Xaml.Thickness)instance).Right;
}

// Property Provider: set for 'Right' on type 'Microsoft.UI.Xaml.Thickness'
void set_10_Thickness_Right(object instance, object Value)
{
    global::Microsoft.UI.Xaml.Thickness valueAsStruct = (global::Microsoft.UI.Xaml.Thickness)instance;
    valueAsStruct.Right = (double)Value;
}

// Property Provider: get for 'Bottom' on type 'Microsoft.UI.Xaml.Thickness'
object get_11_Thickness_Bottom(object instance)
{
    return ((global::Microsoft.UI.Xaml.Thickness)instance).Bottom;
}

// Property Provider: set for 'Bottom' on type 'Microsoft.UI.Xaml.Thickness'
void set_11_Thickness_Bottom(object instance, object Value)
{
    global::Microsoft.UI.Xaml.Thickness valueAsStruct = (global::Microsoft.UI.Xaml.Thickness)instance;
    valueAsStruct.Bottom = (double)Value;
}

// Property Provider: get for 'SelectsOnInvoked' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_12_NavigationViewItem_SelectsOnInvoked(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked;
}

// Property Provider: set for 'SelectsOnInvoked' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_12_NavigationViewItem_SelectsOnInvoked(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked = (bool)Value;
}

// Property Provider: get for 'CompactPaneLength' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_13_NavigationViewItem_CompactPaneLength(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).CompactPaneLength;
}

// Property Provider: get for 'HasUnrealizedChildren' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_14_NavigationViewItem_HasUnrealizedChildren(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren;
}

// Property Provider: set for 'HasUnrealizedChildren' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_14_NavigationViewItem_HasUnrealizedChildren(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren = (bool)Value;
}

// Property Provider: get for 'Icon' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_15_NavigationViewItem_Icon(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon;
}

// Property Provider: set for 'Icon' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_15_NavigationViewItem_Icon(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon = (global::Microsoft.UI.Xaml.Controls.IconElement)Value;
}

// Property Provider: get for 'InfoBadge' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_16_NavigationViewItem_InfoBadge(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge;
}

// Property Provider: set for 'InfoBadge' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_16_NavigationViewItem_InfoBadge(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge = (global::Microsoft.UI.Xaml.Controls.InfoBadge)Value;
}

// Property Provider: get for 'IsChildSelected' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_17_NavigationViewItem_IsChildSelected(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected;
}

// Property Provider: set for 'IsChildSelected' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_17_NavigationViewItem_IsChildSelected(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected = (bool)Value;
}

// Property Provider: get for 'IsExpanded' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_18_NavigationViewItem_IsExpanded(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded;
}

// Property Provider: set for 'IsExpanded' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_18_NavigationViewItem_IsExpanded(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded = (bool)Value;
}

// Property Provider: get for 'MenuItems' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_19_NavigationViewItem_MenuItems(object instance)
{
    return (IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItems;
}

// Property Provider: get for 'MenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
object get_20_NavigationViewItem_MenuItemsSource(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource;
}

// Property Provider: set for 'MenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItem'
void set_20_NavigationViewItem_MenuItemsSource(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource = (object)Value;
}

// Property Provider: get for 'IsSelected' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItemBase'
object get_21_NavigationViewItemBase_IsSelected(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected;
}

// Property Provider: set for 'IsSelected' on type 'Microsoft.UI.Xaml.Controls.NavigationViewItemBase'
void set_21_NavigationViewItemBase_IsSelected(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected = (bool)Value;
}

// Property Provider: get for 'IsActive' on type 'XWinUI.Controls.PulseRing'
object get_22_PulseRing_IsActive(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).IsActive;
}

// Property Provider: set for 'IsActive' on type 'XWinUI.Controls.PulseRing'
void set_22_PulseRing_IsActive(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).IsActive = (bool)Value;
}

// Property Provider: get for 'Level' on type 'XWinUI.Controls.PulseRing'
object get_23_PulseRing_Level(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).Level;
}

// Property Provider: set for 'Level' on type 'XWinUI.Controls.PulseRing'
void set_23_PulseRing_Level(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).Level = (double)Value;
}

// Property Provider: get for 'PulseColor' on type 'XWinUI.Controls.PulseRing'
object get_24_PulseRing_PulseColor(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).PulseColor;
}

// Property Provider: set for 'PulseColor' on type 'XWinUI.Controls.PulseRing'
void set_24_PulseRing_PulseColor(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).PulseColor = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'AnimationMode' on type 'XWinUI.Controls.PulseRing'
object get_25_PulseRing_AnimationMode(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).AnimationMode;
}

// Property Provider: set for 'AnimationMode' on type 'XWinUI.Controls.PulseRing'
void set_25_PulseRing_AnimationMode(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).AnimationMode = (global::XWinUI.Controls.PulseAnimationMode)Value;
}

// Property Provider: get for 'Drive' on type 'XWinUI.Controls.PulseRing'
object get_26_PulseRing_Drive(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).Drive;
}

// Property Provider: set for 'Drive' on type 'XWinUI.Controls.PulseRing'
void set_26_PulseRing_Drive(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).Drive = (global::XWinUI.Controls.PulseDriveMode)Value;
}

// Property Provider: get for 'ShowOuterRing' on type 'XWinUI.Controls.PulseRing'
object get_27_PulseRing_ShowOuterRing(object instance)
{
    return ((global::XWinUI.Controls.PulseRing)instance).ShowOuterRing;
}

// Property Provider: set for 'ShowOuterRing' on type 'XWinUI.Controls.PulseRing'
void set_27_PulseRing_ShowOuterRing(object instance, object Value)
{
    ((global::XWinUI.Controls.PulseRing)instance).ShowOuterRing = (bool)Value;
}

// Property Provider: get for 'AnimationDuration' on type 'XWinUI.Controls.LiteProgressBar'
object get_28_LiteProgressBar_AnimationDuration(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).AnimationDuration;
}

// Property Provider: set for 'AnimationDuration' on type 'XWinUI.Controls.LiteProgressBar'
void set_28_LiteProgressBar_AnimationDuration(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).AnimationDuration = (global::System.TimeSpan)Value;
}

// Property Provider: get for 'BarForeground' on type 'XWinUI.Controls.LiteProgressBar'
object get_29_LiteProgressBar_BarForeground(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).BarForeground;
}

// Property Provider: set for 'BarForeground' on type 'XWinUI.Controls.LiteProgressBar'
void set_29_LiteProgressBar_BarForeground(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).BarForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'Value' on type 'XWinUI.Controls.LiteProgressBar'
object get_30_LiteProgressBar_Value(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).Value;
}

// Property Provider: set for 'Value' on type 'XWinUI.Controls.LiteProgressBar'
void set_30_LiteProgressBar_Value(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).Value = (double)Value;
}

// Property Provider: get for 'Maximum' on type 'XWinUI.Controls.LiteProgressBar'
object get_31_LiteProgressBar_Maximum(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).Maximum;
}

// Property Provider: set for 'Maximum' on type 'XWinUI.Controls.LiteProgressBar'
void set_31_LiteProgressBar_Maximum(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).Maximum = (double)Value;
}

// Property Provider: get for 'BarBackground' on type 'XWinUI.Controls.LiteProgressBar'
object get_32_LiteProgressBar_BarBackground(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).BarBackground;
}

// Property Provider: set for 'BarBackground' on type 'XWinUI.Controls.LiteProgressBar'
void set_32_LiteProgressBar_BarBackground(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).BarBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'Minimum' on type 'XWinUI.Controls.LiteProgressBar'
object get_33_LiteProgressBar_Minimum(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).Minimum;
}

// Property Provider: set for 'Minimum' on type 'XWinUI.Controls.LiteProgressBar'
void set_33_LiteProgressBar_Minimum(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).Minimum = (double)Value;
}

// Property Provider: get for 'IsIndeterminate' on type 'XWinUI.Controls.LiteProgressBar'
object get_34_LiteProgressBar_IsIndeterminate(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).IsIndeterminate;
}

// Property Provider: set for 'IsIndeterminate' on type 'XWinUI.Controls.LiteProgressBar'
void set_34_LiteProgressBar_IsIndeterminate(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).IsIndeterminate = (bool)Value;
}

// Property Provider: get for 'Orientation' on type 'XWinUI.Controls.LiteProgressBar'
object get_35_LiteProgressBar_Orientation(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).Orientation;
}

// Property Provider: set for 'Orientation' on type 'XWinUI.Controls.LiteProgressBar'
void set_35_LiteProgressBar_Orientation(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
}

// Property Provider: get for 'IndeterminateAnimationSpeed' on type 'XWinUI.Controls.LiteProgressBar'
object get_36_LiteProgressBar_IndeterminateAnimationSpeed(object instance)
{
    return ((global::XWinUI.Controls.LiteProgressBar)instance).IndeterminateAnimationSpeed;
}

// Property Provider: set for 'IndeterminateAnimationSpeed' on type 'XWinUI.Controls.LiteProgressBar'
void set_36_LiteProgressBar_IndeterminateAnimationSpeed(object instance, object Value)
{
    ((global::XWinUI.Controls.LiteProgressBar)instance).IndeterminateAnimationSpeed = (global::System.TimeSpan)Value;
}

// Property Provider: get for 'PaneDisplayMode' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_37_NavigationView_PaneDisplayMode(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode;
}

// Property Provider: set for 'PaneDisplayMode' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_37_NavigationView_PaneDisplayMode(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode)Value;
}

// Property Provider: get for 'ExpandedModeThresholdWidth' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_38_NavigationView_ExpandedModeThresholdWidth(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth;
}

// Property Provider: set for 'ExpandedModeThresholdWidth' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_38_NavigationView_ExpandedModeThresholdWidth(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth = (double)Value;
}

// Property Provider: get for 'OpenPaneLength' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_39_NavigationView_OpenPaneLength(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength;
}

// Property Provider: set for 'OpenPaneLength' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_39_NavigationView_OpenPaneLength(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength = (double)Value;
}

// Property Provider: get for 'CompactPaneLength' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_40_NavigationView_CompactPaneLength(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength;
}

// Property Provider: set for 'CompactPaneLength' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_40_NavigationView_CompactPaneLength(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength = (double)Value;
}

// Property Provider: get for 'IsSettingsVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_41_NavigationView_IsSettingsVisible(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible;
}

// Property Provider: set for 'IsSettingsVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_41_NavigationView_IsSettingsVisible(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible = (bool)Value;
}

// Property Provider: get for 'IsBackButtonVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_42_NavigationView_IsBackButtonVisible(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible;
}

// Property Provider: set for 'IsBackButtonVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_42_NavigationView_IsBackButtonVisible(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible = (global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible)Value;
}

// Property Provider: get for 'IsBackEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_43_NavigationView_IsBackEnabled(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled;
}

// Property Provider: set for 'IsBackEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_43_NavigationView_IsBackEnabled(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled = (bool)Value;
}

// Property Provider: get for 'IsPaneToggleButtonVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_44_NavigationView_IsPaneToggleButtonVisible(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible;
}

// Property Provider: set for 'IsPaneToggleButtonVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_44_NavigationView_IsPaneToggleButtonVisible(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible = (bool)Value;
}

// Property Provider: get for 'AlwaysShowHeader' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_45_NavigationView_AlwaysShowHeader(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader;
}

// Property Provider: set for 'AlwaysShowHeader' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_45_NavigationView_AlwaysShowHeader(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader = (bool)Value;
}

// Property Provider: get for 'SelectionFollowsFocus' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_46_NavigationView_SelectionFollowsFocus(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus;
}

// Property Provider: set for 'SelectionFollowsFocus' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_46_NavigationView_SelectionFollowsFocus(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus = (global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus)Value;
}

// Property Provider: get for 'MenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_47_NavigationView_MenuItemsSource(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource;
}

// Property Provider: set for 'MenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_47_NavigationView_MenuItemsSource(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource = (object)Value;
}

// Property Provider: get for 'SelectedRouteItem' on type 'XWinUI.Controls.XNavigationView'
object get_48_XNavigationView_SelectedRouteItem(object instance)
{
    return ((global::XWinUI.Controls.XNavigationView)instance).SelectedRouteItem;
}

// Property Provider: set for 'SelectedRouteItem' on type 'XWinUI.Controls.XNavigationView'
void set_48_XNavigationView_SelectedRouteItem(object instance, object Value)
{
    ((global::XWinUI.Controls.XNavigationView)instance).SelectedRouteItem = Value;
}

// Property Provider: get for 'ItemInvokedCommand' on type 'XWinUI.Controls.XNavigationView'
object get_49_XNavigationView_ItemInvokedCommand(object instance)
{
    return ((global::XWinUI.Controls.XNavigationView)instance).ItemInvokedCommand;
}

// Property Provider: set for 'ItemInvokedCommand' on type 'XWinUI.Controls.XNavigationView'
void set_49_XNavigationView_ItemInvokedCommand(object instance, object Value)
{
    ((global::XWinUI.Controls.XNavigationView)instance).ItemInvokedCommand = (global::System.Windows.Input.ICommand)Value;
}

// Property Provider: get for 'RestoreSelectionForNonSelectableItems' on type 'XWinUI.Controls.XNavigationView'
object get_50_XNavigationView_RestoreSelectionForNonSelectableItems(object instance)
{
    return ((global::XWinUI.Controls.XNavigationView)instance).RestoreSelectionForNonSelectableItems;
}

// Property Provider: set for 'RestoreSelectionForNonSelectableItems' on type 'XWinUI.Controls.XNavigationView'
void set_50_XNavigationView_RestoreSelectionForNonSelectableItems(object instance, object Value)
{
    ((global::XWinUI.Controls.XNavigationView)instance).RestoreSelectionForNonSelectableItems = (bool)Value;
}

// Property Provider: get for 'IsPaneOpen' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_51_NavigationView_IsPaneOpen(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen;
}

// Property Provider: set for 'IsPaneOpen' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_51_NavigationView_IsPaneOpen(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen = (bool)Value;
}

// Property Provider: get for 'AutoSuggestBox' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_52_NavigationView_AutoSuggestBox(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox;
}

// Property Provider: set for 'AutoSuggestBox' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_52_NavigationView_AutoSuggestBox(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox = (global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)Value;
}

// Property Provider: get for 'CompactModeThresholdWidth' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_53_NavigationView_CompactModeThresholdWidth(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth;
}

// Property Provider: set for 'CompactModeThresholdWidth' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_53_NavigationView_CompactModeThresholdWidth(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth = (double)Value;
}

// Property Provider: get for 'ContentOverlay' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_54_NavigationView_ContentOverlay(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay;
}

// Property Provider: set for 'ContentOverlay' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_54_NavigationView_ContentOverlay(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay = (global::Microsoft.UI.Xaml.UIElement)Value;
}

// Property Provider: get for 'DisplayMode' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_55_NavigationView_DisplayMode(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).DisplayMode;
}

// Property Provider: get for 'FooterMenuItems' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_56_NavigationView_FooterMenuItems(object instance)
{
    return (IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItems;
}

// Property Provider: get for 'FooterMenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_57_NavigationView_FooterMenuItemsSource(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource;
}

// Property Provider: set for 'FooterMenuItemsSource' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_57_NavigationView_FooterMenuItemsSource(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource = (object)Value;
}

// Property Provider: get for 'Header' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_58_NavigationView_Header(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header;
}

// Property Provider: set for 'Header' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_58_NavigationView_Header(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header = (object)Value;
}

// Property Provider: get for 'HeaderTemplate' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_59_NavigationView_HeaderTemplate(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate;
}

// Property Provider: set for 'HeaderTemplate' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_59_NavigationView_HeaderTemplate(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
}

// Property Provider: get for 'IsPaneVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_60_NavigationView_IsPaneVisible(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible;
}

// Property Provider: set for 'IsPaneVisible' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_60_NavigationView_IsPaneVisible(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible = (bool)Value;
}

// Property Provider: get for 'IsTitleBarAutoPaddingEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_61_NavigationView_IsTitleBarAutoPaddingEnabled(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled;
}

// Property Provider: set for 'IsTitleBarAutoPaddingEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_61_NavigationView_IsTitleBarAutoPaddingEnabled(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled = (bool)Value;
}

// Property Provider: get for 'MenuItemContainerStyle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_62_NavigationView_MenuItemContainerStyle(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle;
}

// Property Provider: set for 'MenuItemContainerStyle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_62_NavigationView_MenuItemContainerStyle(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle = (global::Microsoft.UI.Xaml.Style)Value;
}

// Property Provider: get for 'MenuItemContainerStyleSelector' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_63_NavigationView_MenuItemContainerStyleSelector(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector;
}

// Property Provider: set for 'MenuItemContainerStyleSelector' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_63_NavigationView_MenuItemContainerStyleSelector(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector = (global::Microsoft.UI.Xaml.Controls.StyleSelector)Value;
}

// Property Provider: get for 'MenuItemTemplate' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_64_NavigationView_MenuItemTemplate(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate;
}

// Property Provider: set for 'MenuItemTemplate' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_64_NavigationView_MenuItemTemplate(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)Value;
}

// Property Provider: get for 'MenuItemTemplateSelector' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_65_NavigationView_MenuItemTemplateSelector(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector;
}

// Property Provider: set for 'MenuItemTemplateSelector' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_65_NavigationView_MenuItemTemplateSelector(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
}

// Property Provider: get for 'MenuItems' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_66_NavigationView_MenuItems(object instance)
{
    return (IList<object>)((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItems;
}

// Property Provider: get for 'OverflowLabelMode' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_67_NavigationView_OverflowLabelMode(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode;
}

// Property Provider: set for 'OverflowLabelMode' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_67_NavigationView_OverflowLabelMode(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode)Value;
}

// Property Provider: get for 'PaneCustomContent' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_68_NavigationView_PaneCustomContent(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent;
}

// Property Provider: set for 'PaneCustomContent' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_68_NavigationView_PaneCustomContent(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent = (global::Microsoft.UI.Xaml.UIElement)Value;
}

// Property Provider: get for 'PaneFooter' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_69_NavigationView_PaneFooter(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter;
}

// Property Provider: set for 'PaneFooter' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_69_NavigationView_PaneFooter(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter = (global::Microsoft.UI.Xaml.UIElement)Value;
}

// Property Provider: get for 'PaneHeader' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_70_NavigationView_PaneHeader(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader;
}

// Property Provider: set for 'PaneHeader' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_70_NavigationView_PaneHeader(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader = (global::Microsoft.UI.Xaml.UIElement)Value;
}

// Property Provider: get for 'PaneTitle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_71_NavigationView_PaneTitle(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle;
}

// Property Provider: set for 'PaneTitle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_71_NavigationView_PaneTitle(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle = (string)Value;
}

// Property Provider: get for 'PaneToggleButtonStyle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_72_NavigationView_PaneToggleButtonStyle(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle;
}

// Property Provider: set for 'PaneToggleButtonStyle' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_72_NavigationView_PaneToggleButtonStyle(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle = (global::Microsoft.UI.Xaml.Style)Value;
}

// Property Provider: get for 'SelectedItem' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_73_NavigationView_SelectedItem(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem;
}

// Property Provider: set for 'SelectedItem' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_73_NavigationView_SelectedItem(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem = (object)Value;
}

// Property Provider: get for 'SettingsItem' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_74_NavigationView_SettingsItem(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SettingsItem;
}

// Property Provider: get for 'ShoulderNavigationEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_75_NavigationView_ShoulderNavigationEnabled(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled;
}

// Property Provider: set for 'ShoulderNavigationEnabled' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
void set_75_NavigationView_ShoulderNavigationEnabled(object instance, object Value)
{
    ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled = (global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled)Value;
}

// Property Provider: get for 'TemplateSettings' on type 'Microsoft.UI.Xaml.Controls.NavigationView'
object get_76_NavigationView_TemplateSettings(object instance)
{
    return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).TemplateSettings;
}

// Property Provider: get for 'AnimationMode' on type 'XWinUI.Controls.XButton'
object get_77_XButton_AnimationMode(object instance)
{
    return ((global::XWinUI.Controls.XButton)instance).AnimationMode;
}

// Property Provider: set for 'AnimationMode' on type 'XWinUI.Controls.XButton'
void set_77_XButton_AnimationMode(object instance, object Value)
{
    ((global::XWinUI.Controls.XButton)instance).AnimationMode = (global::XWinUI.Controls.ButtonAnimationMode)Value;
}

// Property Provider: get for 'HoverBackground' on type 'XWinUI.Controls.XButton'
object get_78_XButton_HoverBackground(object instance)
{
    return ((global::XWinUI.Controls.XButton)instance).HoverBackground;
}

// Property Provider: set for 'HoverBackground' on type 'XWinUI.Controls.XButton'
void set_78_XButton_HoverBackground(object instance, object Value)
{
    ((global::XWinUI.Controls.XButton)instance).HoverBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'HoverBorderBrush' on type 'XWinUI.Controls.XButton'
object get_79_XButton_HoverBorderBrush(object instance)
{
    return ((global::XWinUI.Controls.XButton)instance).HoverBorderBrush;
}

// Property Provider: set for 'HoverBorderBrush' on type 'XWinUI.Controls.XButton'
void set_79_XButton_HoverBorderBrush(object instance, object Value)
{
    ((global::XWinUI.Controls.XButton)instance).HoverBorderBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'HoverForeground' on type 'XWinUI.Controls.XButton'
object get_80_XButton_HoverForeground(object instance)
{
    return ((global::XWinUI.Controls.XButton)instance).HoverForeground;
}

// Property Provider: set for 'HoverForeground' on type 'XWinUI.Controls.XButton'
void set_80_XButton_HoverForeground(object instance, object Value)
{
    ((global::XWinUI.Controls.XButton)instance).HoverForeground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
}

// Property Provider: get for 'IsShadowEnabled' on type 'XWinUI.Controls.XButton'
object get_81_XButton_IsShadowEnabled(object instance)
{
    return ((global::XWinUI.Controls.XButton)instance).IsShadowEnabled;
}

// Property Provider: set for 'IsShadowEnabled' on type 'XWinUI.Controls.XButton'
void set_81_XButton_IsShadowEnabled(object instance, object Value)
{
    ((global::XWinUI.Controls.XButton)instance).IsShadowEnabled = (bool)Value;
}
    }
}

#pragma warning restore CS0618 // Type or member is obsolete
