using System.Collections.Generic;
using System.ComponentModel;

namespace CyviNo.Repository
{
    /// <summary>
    /// The Discovery Tool analyses (*.uiudt) of a repository and the devices they list.
    /// </summary>
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DiscoveryTool
    {
        public int Count_Analyses { get; set; }
        public int Count_Devices { get; set; }
        public HashSet<string> UniqueDevices { get; private set; } = new HashSet<string>();
        public List<DiscoveryToolAnalysis> Analyses { get; private set; } = new List<DiscoveryToolAnalysis>();
    }

    /// <summary>
    /// One analysis, named "Manufacturer - Model - Date.uiudt"; the parts a name lacks are empty.
    /// </summary>
    public class DiscoveryToolAnalysis
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public List<string> HardwareIDs { get; private set; } = new List<string>();
    }
}
