using System.Linq;

namespace OpticalLaserControl
{
    /// <summary>
    /// A grid row for a laser system of several lasers; commands go to every laser in the group.
    /// </summary>
    public class GroupController : ControllerBase
    {
        public int GroupNumber { get; set; }

        public void AddController(LaserController controller)
        {
            ChildControllers.Add(controller);
            controller.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(LaserEnabled))
                {
                    OnPropertyChanged(nameof(LaserEnabled));
                }
                else if (e.PropertyName == nameof(InterlockStatus))
                {
                    UpdateInterlockStatus();
                }
            };
            UpdateInterlockStatus();
        }

        /// <summary>
        /// Hardware when any laser shows Hardware, else Software when any shows Software, else Off.
        /// </summary>
        private void UpdateInterlockStatus()
        {
            if (ChildControllers.Any(c => c.InterlockStatus == InterlockStatus.Hardware))
            {
                InterlockStatus = InterlockStatus.Hardware;
            }
            else if (ChildControllers.Any(c => c.InterlockStatus == InterlockStatus.Software))
            {
                InterlockStatus = InterlockStatus.Software;
            }
            else
            {
                InterlockStatus = InterlockStatus.Off;
            }
        }

        /// <summary>
        /// True when any laser of the group is enabled.
        /// </summary>
        public override bool LaserEnabled
        {
            get => ChildControllers.Any(c => c.LaserEnabled);
            set
            {
                foreach (var controller in ChildControllers)
                {
                    controller.LaserEnabled = value;
                }
            }
        }

        /// <summary>
        /// True when the interlock of any laser of the group is active.
        /// </summary>
        public override bool InterlockActive => ChildControllers.Any(c => c.InterlockActive);

        public override void SetInterlock(bool value)
        {
            foreach (var controller in ChildControllers)
            {
                controller.SetInterlock(value);
            }
        }

        public override void Disconnect(bool noComms = false)
        {
            foreach (var controller in ChildControllers)
            {
                controller.Disconnect(noComms);
            }
        }
    }
}
