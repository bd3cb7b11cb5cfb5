/*
 * Holds the state shared by every grid row: flags, error, interlock and laser status, power and
 * tooltip, each setter raising PropertyChanged with its property name so bindings refresh.
 * Subclasses set the values that are read-only from outside through protected setters and may
 * override the virtual flags. GroupController, for one, replaces LaserEnabled and InterlockActive
 * with values gathered from ChildControllers. EvaluateLaserStatus folds CurrentError,
 * InterlockActive and LaserEnabled into LaserStatus, and it has to be called again after any of
 * them changes, since nothing in this class calls it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace OpticalLaserControl
{
    /// <summary>
    /// Common row type of the laser grid: a single laser (LaserController) or a group of lasers
    /// (GroupController).
    /// </summary>
    public abstract class ControllerBase : INotifyPropertyChanged
    {
        /// <summary>
        /// These are protected so subclasses can write the backing values directly; doing so skips
        /// the PropertyChanged that the matching setter raises.
        /// </summary>
        protected bool _laserEnabled;
        protected bool _pilotLightEnabled;
        protected bool _externalControlActive;

        private bool _detailsVisible;
        private bool _childrenVisible;
        private bool _interlockActive;
        private LaserError _currentError;
        private string _toolTip;
        private InterlockStatus _interlockStatus;
        private LaserStatus _laserStatus;
        private float _power;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Takes the name explicitly, so each caller passes nameof(Property); a wrong name leaves
        /// bindings to the real property stale.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ushort SerialNumber { get; protected set; }

        public int Index { get; set; }

        /// <summary>
        /// Created once and get-only, so handlers attached to the collection stay valid;
        /// GroupController fills it through AddController.
        /// </summary>
        public ObservableCollection<LaserController> ChildControllers { get; } = new ObservableCollection<LaserController>();

        public string ToolTip
        {
            get => _toolTip;
            protected set
            {
                // Every set raises PropertyChanged, even when the new value equals the old one.
                _toolTip = value;
                OnPropertyChanged(nameof(ToolTip));
            }
        }

        public InterlockStatus InterlockStatus
        {
            get => _interlockStatus;
            protected set
            {
                _interlockStatus = value;
                OnPropertyChanged(nameof(InterlockStatus));
            }
        }

        public LaserStatus LaserStatus
        {
            get => _laserStatus;
            protected set
            {
                _laserStatus = value;
                OnPropertyChanged(nameof(LaserStatus));
            }
        }

        public float Power
        {
            get => _power;
            protected set
            {
                _power = value;
                OnPropertyChanged(nameof(Power));
            }
        }

        public virtual bool DetailsVisible
        {
            get => _detailsVisible;
            set
            {
                _detailsVisible = value;
                OnPropertyChanged(nameof(DetailsVisible));
            }
        }

        public virtual bool ChildrenVisible
        {
            get => _childrenVisible;
            set
            {
                _childrenVisible = value;
                OnPropertyChanged(nameof(ChildrenVisible));
            }
        }

        public virtual bool PilotLightEnabled
        {
            get => _pilotLightEnabled;
            set
            {
                _pilotLightEnabled = value;
                OnPropertyChanged(nameof(PilotLightEnabled));
            }
        }

        public virtual bool LaserEnabled
        {
            get => _laserEnabled;
            set
            {
                _laserEnabled = value;
                OnPropertyChanged(nameof(LaserEnabled));
            }
        }

        public virtual bool InterlockActive
        {
            get => _interlockActive;
            set
            {
                _interlockActive = value;
                OnPropertyChanged(nameof(InterlockActive));
            }
        }

        public virtual bool ExternalControlActive
        {
            get => _externalControlActive;
            set
            {
                _externalControlActive = value;
                OnPropertyChanged(nameof(ExternalControlActive));
            }
        }

        public virtual LaserError CurrentError
        {
            get => _currentError;
            set
            {
                _currentError = value;
                OnPropertyChanged(nameof(CurrentError));
            }
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged when set, unlike the flags above.
        /// </summary>
        public virtual double SetPoint { get; set; }

        public virtual bool HasSensor { get; set; }

        public virtual string SensorUnits { get; set; }

        public virtual bool SensorErrored { get; set; }

        /// <summary>
        /// Defaults for rows without these features, false and 0, unless a subclass overrides them.
        /// </summary>
        public virtual bool PilotLaserAvailable => false;

        public virtual float SensorValue => 0;

        public virtual bool ControlEnabled => false;

        public abstract void SetInterlock(bool value);

        public abstract void Disconnect(bool noComms = false);

        /// <summary>
        /// An error or an active interlock gives Error (ErrorOn while the laser is enabled);
        /// otherwise the status is On or Off.
        /// </summary>
        protected void EvaluateLaserStatus()
        {
            // InterlockActive and LaserEnabled are virtual, so on a group this uses the aggregated
            // values. For example, an OK error with the interlock active and the laser disabled
            // gives Error, and enabling the laser turns that into ErrorOn.
            var error = CurrentError != LaserError.OK || InterlockActive;
            if (LaserEnabled)
            {
                LaserStatus = error ? LaserStatus.ErrorOn : LaserStatus.On;
            }
            else
            {
                LaserStatus = error ? LaserStatus.Error : LaserStatus.Off;
            }
        }
    }
}
