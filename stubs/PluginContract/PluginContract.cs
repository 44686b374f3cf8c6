/*
 * Stand-in for the host program's plug-in contract, which cannot be had here. It holds only what
 * the plug-in's code and a host use: the interface a host calls on a composed plug-in, the plug-in
 * kind and the event arguments a plug-in raises to ask the host for something.
 */
using System;

namespace InventoryPlusPlugIn
{
    /// <summary>The plug-in kinds a host knows; this plug-in names only Payroll.</summary>
    public enum PluginType
    {
        Payroll
    }

    /// <summary>A request from a plug-in to its host; param is the bag carrying the Action.</summary>
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    /// <summary>What a host calls on a plug-in it composed through MEF.</summary>
    public interface IVisualPlugin
    {
        string Name { get; set; }
        byte[] image { get; }
        object param { get; set; }
        void Proc();
        void Func(dynamic paramIn);
        object GetView();
        object GetView(dynamic paramIn);
        event EventHandler<PluginEventArgs> RaisePluginEvent;
    }
}
