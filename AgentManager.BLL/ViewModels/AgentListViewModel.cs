/*
 * Holds one installation's display state for data binding. Each property setter stores its value
 * and raises PropertyChanged through BaseViewModel, even when the value is unchanged.
 */
using System;

namespace AgentManager.BLL.ViewModels
{
    public class AgentListViewModel : BaseViewModel
    {
        /// <summary>
        /// Version and Info are not set here and start as null, so Loading is false until Info is
        /// set to "-".
        /// </summary>
        public AgentListViewModel()
        {
            _header = string.Empty;
            _pathInstallation = string.Empty;
            _isRoot = false;
            _status = StatusAgent.NotCompleted;
            _index = -1;
        }

        #region Properties

        private string _header;
        /// <summary>
        /// Get or Set Header
        /// </summary>
        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                _header = value;
                OnPropertyChanged(nameof(Header));
            }
        }

        private string _pathInstallation;
        /// <summary>
        /// Get or Set PathInstallation
        /// </summary>
        public string PathInstallation
        {
            get
            {
                return _pathInstallation;
            }
            set
            {
                _pathInstallation = value;
                OnPropertyChanged(nameof(PathInstallation));
            }
        }

        private bool _isRoot;
        /// <summary>
        /// Get or Set IsRoot
        /// </summary>
        public bool IsRoot
        {
            get
            {
                return _isRoot;
            }
            set
            {
                _isRoot = value;
                OnPropertyChanged(nameof(IsRoot));
            }
        }

        private StatusAgent _status;
        /// <summary>
        /// Get or Set Status
        /// </summary>
        public StatusAgent Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        private int _index;

        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        private string _version;

        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
                OnPropertyChanged(nameof(Version));
            }
        }

        private string _info;

        public string Info
        {
            get
            {
                return _info;
            }
            set
            {
                _info = value;
                OnPropertyChanged(nameof(Info));
                // Loading and NotLoading are computed from Info and have no setters, so their
                // change notifications are raised here; without them, bindings to them would not
                // refresh when Info changes.
                OnPropertyChanged(nameof(Loading));
                OnPropertyChanged(nameof(NotLoading));
            }
        }

        /// <summary>
        /// A single dash marks loading; any other value, including null, counts as loaded.
        /// </summary>
        public bool Loading => Info == "-";

        public bool NotLoading => !Loading;

        #endregion



    }


    
}
