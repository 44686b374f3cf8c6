using System.ComponentModel.Composition;
using System.Windows.Forms;
using InventoryPlusPlugIn;

namespace ApartmentSecurityPlugin.Engines
{
    /// <summary>Calculation mode for maintenance charge per flat.</summary>
    public enum MaintenanceCalcMode { Fixed, PerSqFt }
}
