/*
 * Holds a list of opened hierarchical items and a top index value.
 */
using RalriVel.Models;

namespace RalriVel.ViewModels
{
    public class  MainViewState
    {
        public List<HierarhicalItem> OpenedTree { get; set; } = new List<HierarhicalItem>();
        public int TopIndex { get; set; }
    }
}
