// Host example: does AutoCAD's part for the plug-in on Windows, with the AutoCAD stand-in
// (stubs/AutoCAD): it loads the plug-in, lets Idle build the ribbon, and shows a button for each
// ribbon button and one for the NORMIUM command. The service stand-in must be running.
using System.Windows;
using System.Windows.Controls;
using Autodesk.Windows;
using JalriVex.NormiumAutoCAD.Entry;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadHost;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        new NormiumExtensionApp().Initialize();

        var panel = new StackPanel { Margin = new Thickness(12) };
        var normiumButton = new Button { Content = "NORMIUM", Margin = new Thickness(0, 8, 0, 0) };
        normiumButton.Click += (s, e) => new NormiumCommand().OpenChat();
        panel.Children.Add(normiumButton);

        // Once the plug-in's tab is on the ribbon, each of its buttons gets one here; their texts
        // follow the ribbon on every Idle, as the account and quota buttons change.
        var shown = new List<(Button Button, RibbonButton Source)>();
        AcadApplication.Idle += (s, e) =>
        {
            if (shown.Count == 0)
            {
                var tab = ComponentManager.Ribbon?.Tabs.FirstOrDefault(t => t.Id == "NormiumTab");
                foreach (var item in tab?.Panels.SelectMany(p => p.Source!.Items) ?? Enumerable.Empty<RibbonButton>())
                {
                    var button = new Button { Command = item.CommandHandler, Margin = new Thickness(0, 0, 0, 4) };
                    panel.Children.Insert(shown.Count, button);
                    shown.Add((button, item));
                }
            }

            foreach (var (button, item) in shown)
            {
                var text = item.Text?.Trim();
                if (!Equals(button.Content, text)) button.Content = text;
                if (!Equals(button.ToolTip, item.ToolTip)) button.ToolTip = item.ToolTip;
            }
        };

        app.Run(new Window
        {
            Title = "AutoCAD host example",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            Content = panel
        });
    }
}
