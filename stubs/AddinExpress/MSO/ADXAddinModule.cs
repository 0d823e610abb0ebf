// Stand-in for the Add-in Express framework (AddinExpress.MSO): the add-in module that the Office host
// loads, with its host properties and module events. No Office registration and no COM: the host
// program creates the module, sets the host properties and raises the events through the Raise methods.
using System;
using System.ComponentModel;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);

    public delegate void ADXRibbonBeforeLoad_EventHandler(object sender, ADXRibbonBeforeLoadEventArgs e);

    [Flags]
    public enum ADXOfficeHostApp
    {
        ohaOutlook = 1
    }

    public class ADXRibbonBeforeLoadEventArgs : EventArgs
    {
        public ADXRibbonBeforeLoadEventArgs(string xml)
        {
            Xml = xml;
        }

        /// <summary>The ribbon XML about to be loaded; a handler may replace it.</summary>
        public string Xml { get; set; }
    }

    public class ADXAddinModule : Component
    {
        IContainer container;

        public string AddinName { get; set; }

        public ADXOfficeHostApp SupportedApps { get; set; }

        /// <summary>The host's application object (the Outlook Application); set by the host before it raises events.</summary>
        public object HostApplication { get; set; }

        public ADXOfficeHostApp HostType { get; set; }

        public int HostMajorVersion { get; set; }

        public event ADXEvents_EventHandler AddinInitialize;
        public event ADXEvents_EventHandler AddinStartupComplete;
        public event ADXEvents_EventHandler AddinBeginShutdown;
        public event ADXRibbonBeforeLoad_EventHandler OnRibbonBeforeLoad;

        /// <summary>The container holding the module's components (ribbon, command bars, events, forms managers).</summary>
        public virtual IContainer GetContainer()
        {
            return container ?? (container = new Container());
        }

        /// <summary>Removes the module's command bars from the host; the stand-in host keeps none.</summary>
        public virtual void UninstallControls()
        {
        }

        /// <summary>COM registration of the add-in; the stand-in host loads the module directly, so there is nothing to register.</summary>
        public static void ADXRegister(Type t)
        {
        }

        public static void ADXUnregister(Type t)
        {
        }

        public void RaiseAddinInitialize()
        {
            AddinInitialize?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseAddinStartupComplete()
        {
            AddinStartupComplete?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseAddinBeginShutdown()
        {
            AddinBeginShutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Hands the ribbon XML to the module's handlers and returns the XML they leave.</summary>
        public string RaiseRibbonBeforeLoad(string xml)
        {
            var e = new ADXRibbonBeforeLoadEventArgs(xml);
            OnRibbonBeforeLoad?.Invoke(this, e);
            return e.Xml;
        }
    }
}
