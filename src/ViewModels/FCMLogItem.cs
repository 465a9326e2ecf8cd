/*
 * Wraps an FCMLog record as a list row, exposing its fields read-only and an IsHeader flag set by
 * the list owner. Synchronize swaps in a new record and announces the changed properties so bound
 * views refresh.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RalriVel.Models;

namespace RalriVel.ViewModels {
    public class FCMLogItem : ObservableObject {
        private FCMLog _item;
        private bool _isHeader;

        public FCMLogItem(FCMLog item) {
            _item = item;
        }

        public int Id { get => _item.Id; }
        public string Title { get => _item.Title; }
        public string Body { get => _item.Body; }
        public bool HighPriority { get => _item.HighPriority; }
        public DateTime Created { get => _item.Created; }
        public DateTime CreatedLocal { get => _item.CreatedLocal; }
        /// <summary>
        /// The time part is dropped, so all entries from one local day compare equal.
        /// </summary>
        public DateTime CreatedLocalDate { get => _item.CreatedLocal.Date; }

        public bool IsHeader {
            get { return _isHeader; }
            set {
                // The change is raised only when the value actually differs.
                if (_isHeader != value) {
                    _isHeader = value;
                    OnPropertyChanged(nameof(IsHeader));
                }
            }
        }

        public void Synchronize(FCMLog source) {
            // When the source is the same as the held record, nothing is announced.
            if (_item == source) return;

            _item = source;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Body));
            OnPropertyChanged(nameof(HighPriority));
            OnPropertyChanged(nameof(Created));
            OnPropertyChanged(nameof(CreatedLocal));
            OnPropertyChanged(nameof(CreatedLocalDate));
        }
    }
}
