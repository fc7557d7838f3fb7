// STAND-IN: not AutoCAD. AutoCAD is the host program and is not rebuilt; this library holds just the
// types and members of AutoCAD's API that the plug-in uses, so that it builds and runs in a plain WPF
// host. It has no behaviour beyond holding what the plug-in puts there. Build with
// -p:AcadDir=<AutoCAD folder> to compile against AutoCAD's own assemblies instead.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Implemented by a plug-in that the host initializes on load and terminates on unload.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a method as the command typed in the host under the given name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Raised whenever the WPF dispatcher of the thread that subscribed has nothing left to do, as
        /// AutoCAD raises it when its message loop goes idle.
        /// </summary>
        public static event EventHandler? Idle
        {
            add => Dispatcher.CurrentDispatcher.Hooks.DispatcherInactive += value;
            remove => Dispatcher.CurrentDispatcher.Hooks.DispatcherInactive -= value;
        }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl? Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string? Title { get; set; }
        public string? Name { get; set; }
        public string? Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonButton
    {
        public string? Text { get; set; }
        public string? Name { get; set; }
        public string? Id { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabled { get; set; }
        public ICommand? CommandHandler { get; set; }
        public object? ToolTip { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
    }
}
