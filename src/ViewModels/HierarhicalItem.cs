/*
 * A view-model node for a tree that wraps an item whose type depends on NumSelector. It also holds
 * a child list, a parent link and an optional camera snapshot. Name casts Item by selector: 1 and
 * 2 as EBarrier, any other value as Address. The snapshot's display size comes from a screen width
 * computed once per type. ShowSnapshot and SnapshotHeight are re-raised whenever Snapshot or
 * HideSnapshot change. Under System.Text.Json, Parent, Item, Snapshot and the drag and open state
 * are not written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using RalriVel.Infrastructure;
using RalriVel.Models;

namespace RalriVel.ViewModels
{
    public partial class HierarhicalItem : ObservableObject, INumSelector
    {
        public HierarhicalItem()
        {
        }

        public HierarhicalItem(int id, object item, int selector, HierarhicalItem parent = null, Snapshot snapshot = null)
        {
            Id = id;
            Item = item;
            NumSelector = selector;
            _snapshot = snapshot;
            Parent = parent;
            // CamId is taken from the snapshot's camera, or 0 when no snapshot is given.
            CamId = snapshot?.CameraID ?? 0;
        }

        public int Id { get; set; }

        public int NumSelector { get; set; }

        public int CamId { get; set; }

        [ObservableProperty]
        [property: JsonIgnore]
        object _item;

        [JsonIgnore]
        public HierarhicalItem Parent { get; set; }

        [JsonIgnore]
        public double ActualWidth => _width;

        [JsonIgnore]
        public bool ShowSnapshot => Snapshot != null && !HideSnapshot;
        [JsonIgnore]
        public double SnapshotHeight => !ShowSnapshot ? 0 : _width * Math.Max(Snapshot.HeightCoeff, 0.5626);

        [JsonIgnore]
        public string Name
        {
            get
            {
                switch (NumSelector)
                {
                    case 1:
                        EBarrier group = (EBarrier)Item;
                        return group?.GroupName;
                    case 2:
                        EBarrier eb = (EBarrier)Item;
                        // The camera name is added only when the barrier has more than one camera
                        // and the snapshot has a camera.
                        if (eb != null && eb.Cameras.Count > 1 && Snapshot != null && Snapshot.Cam != null)
                            return eb.Name + ", " + Snapshot.Cam.Name;
                        return eb?.Name;
                    // Any selector other than 1 or 2, including 0, is read as an Address.
                    default:
                        Address addr = (Address)Item;
                        return addr?.Name;
                }
            }
        }

        public List<HierarhicalItem> Children { get; set; } = new List<HierarhicalItem>();

        private static readonly double _width;
        static HierarhicalItem()
        {
            var mainDisplayInfo = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
            // The width is the height in landscape and the width otherwise, divided by density,
            // minus 12; for example, 1080 px at density 2.7 gives 388. It is computed once, so a
            // later rotation does not change it.
            _width = (mainDisplayInfo.Orientation == Microsoft.Maui.Devices.DisplayOrientation.Landscape ? mainDisplayInfo.Height : mainDisplayInfo.Width) / mainDisplayInfo.Density - 12;
        }

        [ObservableProperty]
        [property: JsonIgnore]
        [NotifyPropertyChangedFor("ShowSnapshot")]
        [NotifyPropertyChangedFor("SnapshotHeight")]
        Snapshot _snapshot;

        [ObservableProperty]
        bool _isExpanded;

        [ObservableProperty]
        [property: JsonIgnore]
        bool _isBeingDragged;

        [ObservableProperty]
        [property: JsonIgnore]
        bool _isBeingDraggedOver;

        [ObservableProperty]
        [property: JsonIgnore]
        int _openState;

        [ObservableProperty]
        [property: JsonIgnore]
        [NotifyPropertyChangedFor("ShowSnapshot")]
        [NotifyPropertyChangedFor("SnapshotHeight")]
        bool _hideSnapshot;

        /// <summary>
        /// Raises the change for SnapshotHeight with no state change, so bindings pick up a new
        /// Snapshot.HeightCoeff.
        /// </summary>
        public void RefreshSnapshotHeight()
        {
            OnPropertyChanged("SnapshotHeight");
        }
    }
}
