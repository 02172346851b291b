using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Markup;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineView : ViewControl, IComponentConnector
{
    private bool _contentLoaded;

    public AddExchangeCalendarSourceTimelineView()
    {
        InitializeComponent();
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "7.0.5.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
        _contentLoaded = true;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "7.0.5.0")]
    public void InitializeComponent()
    {
        Uri resourceLocator = null;
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;
        resourceLocator = new Uri("/ClientPlugins.Timelines.ExchangeCalendar;component/wizard/addexchangecalendarsourcetimelineview.xaml", UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocator);
    }
}
