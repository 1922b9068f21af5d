using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.ExpressionNodes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        static void SetterImpl0(object target, object value)
        {
            ((global::Avalonia.Data.MultiBinding)target).Bindings = (global::System.Collections.Generic.IList<global::Avalonia.Data.IBinding>)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create0()
        {
            if (XamlIlHelpers_Property_Accessor_0 is null)
                XamlIlHelpers_Property_Accessor_0 = new global::Avalonia.Data.Core.ClrPropertyInfo("Bindings",GetterImpl0, SetterImpl0, typeof(global::System.Collections.Generic.IList<global::Avalonia.Data.IBinding>));
            return XamlIlHelpers_Property_Accessor_0;
        }

        static object GetterImpl1(object target)
        {
            return ((global::BMS.Desktop.UI.Models.ResetModeOption)target).Title;
        }

        static void SetterImpl1(object target, object value)
        {
            ((global::BMS.Desktop.UI.Models.ResetModeOption)target).Title = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create1()
        {
            if (XamlIlHelpers_Property_Accessor_1 is null)
                XamlIlHelpers_Property_Accessor_1 = new global::Avalonia.Data.Core.ClrPropertyInfo("Title",GetterImpl1, SetterImpl1, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_1;
        }

        static object GetterImpl2(object target)
        {
            return ((global::BMS.Desktop.UI.Models.ResetModeOption)target).Description;
        }

        static void SetterImpl2(object target, object value)
        {
            ((global::BMS.Desktop.UI.Models.ResetModeOption)target).Description = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create2()
        {
            if (XamlIlHelpers_Property_Accessor_2 is null)
                XamlIlHelpers_Property_Accessor_2 = new global::Avalonia.Data.Core.ClrPropertyInfo("Description",GetterImpl2, SetterImpl2, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_2;
        }

        static object GetterImpl3(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CalibrationViewModel)target).SendFactoryResetCommand;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create3()
        {
            if (XamlIlHelpers_Property_Accessor_3 is null)
                XamlIlHelpers_Property_Accessor_3 = new global::Avalonia.Data.Core.ClrPropertyInfo("SendFactoryResetCommand",GetterImpl3, null, typeof(global::System.Windows.Input.ICommand));
            return XamlIlHelpers_Property_Accessor_3;
        }

        static object GetterImpl4(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CalibrationViewModel)target).IsFactoryResetAvailable;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create4()
        {
            if (XamlIlHelpers_Property_Accessor_4 is null)
                XamlIlHelpers_Property_Accessor_4 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsFactoryResetAvailable",GetterImpl4, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_4;
        }

        static object GetterImpl5(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CalibrationViewModel)target).FactoryResetStatus;
        }

        static void SetterImpl5(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.CalibrationViewModel)target).FactoryResetStatus = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create5()
        {
            if (XamlIlHelpers_Property_Accessor_5 is null)
                XamlIlHelpers_Property_Accessor_5 = new global::Avalonia.Data.Core.ClrPropertyInfo("FactoryResetStatus",GetterImpl5, SetterImpl5, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_5;
        }

        static object GetterImpl6(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).Title;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create6()
        {
            if (XamlIlHelpers_Property_Accessor_6 is null)
                XamlIlHelpers_Property_Accessor_6 = new global::Avalonia.Data.Core.ClrPropertyInfo("Title",GetterImpl6, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_6;
        }

        static object GetterImpl7(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).Subtitle;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create7()
        {
            if (XamlIlHelpers_Property_Accessor_7 is null)
                XamlIlHelpers_Property_Accessor_7 = new global::Avalonia.Data.Core.ClrPropertyInfo("Subtitle",GetterImpl7, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_7;
        }

        static object GetterImpl8(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).RefreshCommand;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create8()
        {
            if (XamlIlHelpers_Property_Accessor_8 is null)
                XamlIlHelpers_Property_Accessor_8 = new global::Avalonia.Data.Core.ClrPropertyInfo("RefreshCommand",GetterImpl8, null, typeof(global::System.Windows.Input.ICommand));
            return XamlIlHelpers_Property_Accessor_8;
        }

        static object GetterImpl9(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).Channels;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create9()
        {
            if (XamlIlHelpers_Property_Accessor_9 is null)
                XamlIlHelpers_Property_Accessor_9 = new global::Avalonia.Data.Core.ClrPropertyInfo("Channels",GetterImpl9, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::BMS.Desktop.Core.Can.PcanChannelOption>));
            return XamlIlHelpers_Property_Accessor_9;
        }

        static object GetterImpl10(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).SelectedChannel;
        }

        static void SetterImpl10(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).SelectedChannel = (global::BMS.Desktop.Core.Can.PcanChannelOption)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create10()
        {
            if (XamlIlHelpers_Property_Accessor_10 is null)
                XamlIlHelpers_Property_Accessor_10 = new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedChannel",GetterImpl10, SetterImpl10, typeof(global::BMS.Desktop.Core.Can.PcanChannelOption));
            return XamlIlHelpers_Property_Accessor_10;
        }

        static object GetterImpl11(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).StatusMessage;
        }

        static void SetterImpl11(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).StatusMessage = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create11()
        {
            if (XamlIlHelpers_Property_Accessor_11 is null)
                XamlIlHelpers_Property_Accessor_11 = new global::Avalonia.Data.Core.ClrPropertyInfo("StatusMessage",GetterImpl11, SetterImpl11, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_11;
        }

        static object GetterImpl12(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).BaudRates;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create12()
        {
            if (XamlIlHelpers_Property_Accessor_12 is null)
                XamlIlHelpers_Property_Accessor_12 = new global::Avalonia.Data.Core.ClrPropertyInfo("BaudRates",GetterImpl12, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::BMS.Desktop.Core.Can.PcanBaudRateOption>));
            return XamlIlHelpers_Property_Accessor_12;
        }

        static object GetterImpl13(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).SelectedBaud;
        }

        static void SetterImpl13(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).SelectedBaud = (global::BMS.Desktop.Core.Can.PcanBaudRateOption)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create13()
        {
            if (XamlIlHelpers_Property_Accessor_13 is null)
                XamlIlHelpers_Property_Accessor_13 = new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedBaud",GetterImpl13, SetterImpl13, typeof(global::BMS.Desktop.Core.Can.PcanBaudRateOption));
            return XamlIlHelpers_Property_Accessor_13;
        }

        static object GetterImpl14(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).ErrorMessage;
        }

        static void SetterImpl14(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).ErrorMessage = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create14()
        {
            if (XamlIlHelpers_Property_Accessor_14 is null)
                XamlIlHelpers_Property_Accessor_14 = new global::Avalonia.Data.Core.ClrPropertyInfo("ErrorMessage",GetterImpl14, SetterImpl14, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_14;
        }

        static object GetterImpl15(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).CancelCommand;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create15()
        {
            if (XamlIlHelpers_Property_Accessor_15 is null)
                XamlIlHelpers_Property_Accessor_15 = new global::Avalonia.Data.Core.ClrPropertyInfo("CancelCommand",GetterImpl15, null, typeof(global::System.Windows.Input.ICommand));
            return XamlIlHelpers_Property_Accessor_15;
        }

        static object GetterImpl16(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.CanConnectionDialogViewModel)target).ConnectCommand;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create16()
        {
            if (XamlIlHelpers_Property_Accessor_16 is null)
                XamlIlHelpers_Property_Accessor_16 = new global::Avalonia.Data.Core.ClrPropertyInfo("ConnectCommand",GetterImpl16, null, typeof(global::System.Windows.Input.ICommand));
            return XamlIlHelpers_Property_Accessor_16;
        }

        static object GetterImpl17(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsPbsMode;
        }

        static void SetterImpl17(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsPbsMode = (global::System.Boolean)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create17()
        {
            if (XamlIlHelpers_Property_Accessor_17 is null)
                XamlIlHelpers_Property_Accessor_17 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsPbsMode",GetterImpl17, SetterImpl17, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_17;
        }

        static object GetterImpl18(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SelectedPbsView;
        }

        static void SetterImpl18(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SelectedPbsView = (global::BMS.Desktop.UI.ViewModels.PbsViewOption)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create18()
        {
            if (XamlIlHelpers_Property_Accessor_18 is null)
                XamlIlHelpers_Property_Accessor_18 = new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedPbsView",GetterImpl18, SetterImpl18, typeof(global::BMS.Desktop.UI.ViewModels.PbsViewOption));
            return XamlIlHelpers_Property_Accessor_18;
        }

        static object GetterImpl19(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.PbsViewOption)target).Name;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create19()
        {
            if (XamlIlHelpers_Property_Accessor_19 is null)
                XamlIlHelpers_Property_Accessor_19 = new global::Avalonia.Data.Core.ClrPropertyInfo("Name",GetterImpl19, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_19;
        }

        static object GetterImpl20(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).PbsStatusText;
        }

        static void SetterImpl20(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).PbsStatusText = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create20()
        {
            if (XamlIlHelpers_Property_Accessor_20 is null)
                XamlIlHelpers_Property_Accessor_20 = new global::Avalonia.Data.Core.ClrPropertyInfo("PbsStatusText",GetterImpl20, SetterImpl20, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_20;
        }

        static object GetterImpl21(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).PbsInfoItems;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create21()
        {
            if (XamlIlHelpers_Property_Accessor_21 is null)
                XamlIlHelpers_Property_Accessor_21 = new global::Avalonia.Data.Core.ClrPropertyInfo("PbsInfoItems",GetterImpl21, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::BMS.Desktop.UI.ViewModels.PbsInfoItem>));
            return XamlIlHelpers_Property_Accessor_21;
        }

        static object GetterImpl22(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).Label;
        }

        static void SetterImpl22(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).Label = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create22()
        {
            if (XamlIlHelpers_Property_Accessor_22 is null)
                XamlIlHelpers_Property_Accessor_22 = new global::Avalonia.Data.Core.ClrPropertyInfo("Label",GetterImpl22, SetterImpl22, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_22;
        }

        static object GetterImpl23(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).Value;
        }

        static void SetterImpl23(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).Value = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create23()
        {
            if (XamlIlHelpers_Property_Accessor_23 is null)
                XamlIlHelpers_Property_Accessor_23 = new global::Avalonia.Data.Core.ClrPropertyInfo("Value",GetterImpl23, SetterImpl23, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_23;
        }

        static object GetterImpl24(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).ValueColor;
        }

        static void SetterImpl24(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.PbsInfoItem)target).ValueColor = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create24()
        {
            if (XamlIlHelpers_Property_Accessor_24 is null)
                XamlIlHelpers_Property_Accessor_24 = new global::Avalonia.Data.Core.ClrPropertyInfo("ValueColor",GetterImpl24, SetterImpl24, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_24;
        }

        static object GetterImpl25(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).CurrentWithState;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create25()
        {
            if (XamlIlHelpers_Property_Accessor_25 is null)
                XamlIlHelpers_Property_Accessor_25 = new global::Avalonia.Data.Core.ClrPropertyInfo("CurrentWithState",GetterImpl25, null, typeof(global::System.Object));
            return XamlIlHelpers_Property_Accessor_25;
        }

        static object GetterImpl26(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SimpleChargingStatus;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create26()
        {
            if (XamlIlHelpers_Property_Accessor_26 is null)
                XamlIlHelpers_Property_Accessor_26 = new global::Avalonia.Data.Core.ClrPropertyInfo("SimpleChargingStatus",GetterImpl26, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_26;
        }

        static object GetterImpl27(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SocPercent;
        }

        static void SetterImpl27(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SocPercent = (global::System.Int32)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create27()
        {
            if (XamlIlHelpers_Property_Accessor_27 is null)
                XamlIlHelpers_Property_Accessor_27 = new global::Avalonia.Data.Core.ClrPropertyInfo("SocPercent",GetterImpl27, SetterImpl27, typeof(global::System.Int32));
            return XamlIlHelpers_Property_Accessor_27;
        }

        static object GetterImpl28(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).VoltageDisplay;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create28()
        {
            if (XamlIlHelpers_Property_Accessor_28 is null)
                XamlIlHelpers_Property_Accessor_28 = new global::Avalonia.Data.Core.ClrPropertyInfo("VoltageDisplay",GetterImpl28, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_28;
        }

        static object GetterImpl29(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).Current;
        }

        static void SetterImpl29(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).Current = (global::System.Double)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create29()
        {
            if (XamlIlHelpers_Property_Accessor_29 is null)
                XamlIlHelpers_Property_Accessor_29 = new global::Avalonia.Data.Core.ClrPropertyInfo("Current",GetterImpl29, SetterImpl29, typeof(global::System.Double));
            return XamlIlHelpers_Property_Accessor_29;
        }

        static object GetterImpl30(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).Power;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create30()
        {
            if (XamlIlHelpers_Property_Accessor_30 is null)
                XamlIlHelpers_Property_Accessor_30 = new global::Avalonia.Data.Core.ClrPropertyInfo("Power",GetterImpl30, null, typeof(global::System.Double));
            return XamlIlHelpers_Property_Accessor_30;
        }

        static object GetterImpl31(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SohPercent;
        }

        static void SetterImpl31(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).SohPercent = (global::System.Int32)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create31()
        {
            if (XamlIlHelpers_Property_Accessor_31 is null)
                XamlIlHelpers_Property_Accessor_31 = new global::Avalonia.Data.Core.ClrPropertyInfo("SohPercent",GetterImpl31, SetterImpl31, typeof(global::System.Int32));
            return XamlIlHelpers_Property_Accessor_31;
        }

        static object GetterImpl32(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasActivePfFlags;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create32()
        {
            if (XamlIlHelpers_Property_Accessor_32 is null)
                XamlIlHelpers_Property_Accessor_32 = new global::Avalonia.Data.Core.ClrPropertyInfo("HasActivePfFlags",GetterImpl32, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_32;
        }

        static object GetterImpl33(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasPermanentFaults;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create33()
        {
            if (XamlIlHelpers_Property_Accessor_33 is null)
                XamlIlHelpers_Property_Accessor_33 = new global::Avalonia.Data.Core.ClrPropertyInfo("HasPermanentFaults",GetterImpl33, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_33;
        }

        static object GetterImpl34(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActivePermanentFaults;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create34()
        {
            if (XamlIlHelpers_Property_Accessor_34 is null)
                XamlIlHelpers_Property_Accessor_34 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActivePermanentFaults",GetterImpl34, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_34;
        }

        static object GetterImpl35(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasAutoProtections;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create35()
        {
            if (XamlIlHelpers_Property_Accessor_35 is null)
                XamlIlHelpers_Property_Accessor_35 = new global::Avalonia.Data.Core.ClrPropertyInfo("HasAutoProtections",GetterImpl35, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_35;
        }

        static object GetterImpl36(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveAutoProtections;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create36()
        {
            if (XamlIlHelpers_Property_Accessor_36 is null)
                XamlIlHelpers_Property_Accessor_36 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveAutoProtections",GetterImpl36, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_36;
        }

        static object GetterImpl37(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ShouldDisplayAlerts;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create37()
        {
            if (XamlIlHelpers_Property_Accessor_37 is null)
                XamlIlHelpers_Property_Accessor_37 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShouldDisplayAlerts",GetterImpl37, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_37;
        }

        static object GetterImpl38(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasReceivedData;
        }

        static void SetterImpl38(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasReceivedData = (global::System.Boolean)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create38()
        {
            if (XamlIlHelpers_Property_Accessor_38 is null)
                XamlIlHelpers_Property_Accessor_38 = new global::Avalonia.Data.Core.ClrPropertyInfo("HasReceivedData",GetterImpl38, SetterImpl38, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_38;
        }

        static object GetterImpl39(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveErrors;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create39()
        {
            if (XamlIlHelpers_Property_Accessor_39 is null)
                XamlIlHelpers_Property_Accessor_39 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveErrors",GetterImpl39, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_39;
        }

        static object GetterImpl40(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveSystemErrors;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create40()
        {
            if (XamlIlHelpers_Property_Accessor_40 is null)
                XamlIlHelpers_Property_Accessor_40 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveSystemErrors",GetterImpl40, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_40;
        }

        static object GetterImpl41(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveProtections;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create41()
        {
            if (XamlIlHelpers_Property_Accessor_41 is null)
                XamlIlHelpers_Property_Accessor_41 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveProtections",GetterImpl41, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_41;
        }

        static object GetterImpl42(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveWarnings;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create42()
        {
            if (XamlIlHelpers_Property_Accessor_42 is null)
                XamlIlHelpers_Property_Accessor_42 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveWarnings",GetterImpl42, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_42;
        }

        static object GetterImpl43(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ActiveInfo;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create43()
        {
            if (XamlIlHelpers_Property_Accessor_43 is null)
                XamlIlHelpers_Property_Accessor_43 = new global::Avalonia.Data.Core.ClrPropertyInfo("ActiveInfo",GetterImpl43, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.String>));
            return XamlIlHelpers_Property_Accessor_43;
        }

        static object GetterImpl44(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).BalancingCells;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create44()
        {
            if (XamlIlHelpers_Property_Accessor_44 is null)
                XamlIlHelpers_Property_Accessor_44 = new global::Avalonia.Data.Core.ClrPropertyInfo("BalancingCells",GetterImpl44, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::BMS.Desktop.UI.ViewModels.DashboardViewModel.BalancingCellInfo>));
            return XamlIlHelpers_Property_Accessor_44;
        }

        static object GetterImpl45(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ShowHealthyStatusBanner;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create45()
        {
            if (XamlIlHelpers_Property_Accessor_45 is null)
                XamlIlHelpers_Property_Accessor_45 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShowHealthyStatusBanner",GetterImpl45, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_45;
        }

        static object GetterImpl46(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ConnectionStatusMessage;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create46()
        {
            if (XamlIlHelpers_Property_Accessor_46 is null)
                XamlIlHelpers_Property_Accessor_46 = new global::Avalonia.Data.Core.ClrPropertyInfo("ConnectionStatusMessage",GetterImpl46, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_46;
        }

        static object GetterImpl47(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).MuxTemperaturesPending;
        }

        static void SetterImpl47(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).MuxTemperaturesPending = (global::System.Boolean)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create47()
        {
            if (XamlIlHelpers_Property_Accessor_47 is null)
                XamlIlHelpers_Property_Accessor_47 = new global::Avalonia.Data.Core.ClrPropertyInfo("MuxTemperaturesPending",GetterImpl47, SetterImpl47, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_47;
        }

        static object GetterImpl48(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).ShowGroupedTemperatureLayout;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create48()
        {
            if (XamlIlHelpers_Property_Accessor_48 is null)
                XamlIlHelpers_Property_Accessor_48 = new global::Avalonia.Data.Core.ClrPropertyInfo("ShowGroupedTemperatureLayout",GetterImpl48, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_48;
        }

        static object GetterImpl49(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).TemperatureSensors;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create49()
        {
            if (XamlIlHelpers_Property_Accessor_49 is null)
                XamlIlHelpers_Property_Accessor_49 = new global::Avalonia.Data.Core.ClrPropertyInfo("TemperatureSensors",GetterImpl49, null, typeof(global::System.Collections.ObjectModel.ObservableCollection<global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo>));
            return XamlIlHelpers_Property_Accessor_49;
        }

        static object GetterImpl50(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsNineSensorTemperatureLayout;
        }

        static void SetterImpl50(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsNineSensorTemperatureLayout = (global::System.Boolean)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create50()
        {
            if (XamlIlHelpers_Property_Accessor_50 is null)
                XamlIlHelpers_Property_Accessor_50 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsNineSensorTemperatureLayout",GetterImpl50, SetterImpl50, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_50;
        }

        static object GetterImpl51(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).SensorLabel;
        }

        static void SetterImpl51(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).SensorLabel = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create51()
        {
            if (XamlIlHelpers_Property_Accessor_51 is null)
                XamlIlHelpers_Property_Accessor_51 = new global::Avalonia.Data.Core.ClrPropertyInfo("SensorLabel",GetterImpl51, SetterImpl51, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_51;
        }

        static object GetterImpl52(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).LabelColor;
        }

        static void SetterImpl52(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).LabelColor = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create52()
        {
            if (XamlIlHelpers_Property_Accessor_52 is null)
                XamlIlHelpers_Property_Accessor_52 = new global::Avalonia.Data.Core.ClrPropertyInfo("LabelColor",GetterImpl52, SetterImpl52, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_52;
        }

        static object GetterImpl53(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).TemperatureDisplay;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create53()
        {
            if (XamlIlHelpers_Property_Accessor_53 is null)
                XamlIlHelpers_Property_Accessor_53 = new global::Avalonia.Data.Core.ClrPropertyInfo("TemperatureDisplay",GetterImpl53, null, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_53;
        }

        static object GetterImpl54(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).ValueColor;
        }

        static void SetterImpl54(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel.TemperatureSensorInfo)target).ValueColor = (global::System.String)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create54()
        {
            if (XamlIlHelpers_Property_Accessor_54 is null)
                XamlIlHelpers_Property_Accessor_54 = new global::Avalonia.Data.Core.ClrPropertyInfo("ValueColor",GetterImpl54, SetterImpl54, typeof(global::System.String));
            return XamlIlHelpers_Property_Accessor_54;
        }

        static object GetterImpl55(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsElevenSensorTemperatureLayout;
        }

        static void SetterImpl55(object target, object value)
        {
            ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).IsElevenSensorTemperatureLayout = (global::System.Boolean)value;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create55()
        {
            if (XamlIlHelpers_Property_Accessor_55 is null)
                XamlIlHelpers_Property_Accessor_55 = new global::Avalonia.Data.Core.ClrPropertyInfo("IsElevenSensorTemperatureLayout",GetterImpl55, SetterImpl55, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_55;
        }

        static object GetterImpl56(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).HasBalancingTemperatures;
        }

        public static global::Avalonia.Data.Core.IPropertyInfo Create56()
        {
            if (XamlIlHelpers_Property_Accessor_56 is null)
                XamlIlHelpers_Property_Accessor_56 = new global::Avalonia.Data.Core.ClrPropertyInfo("HasBalancingTemperatures",GetterImpl56, null, typeof(global::System.Boolean));
            return XamlIlHelpers_Property_Accessor_56;
        }

        static object GetterImpl57(object target)
        {
            return ((global::BMS.Desktop.UI.ViewModels.DashboardViewModel)target).BalancingTemperatureSensors;
        }
    }
}
