/*
 * Holds one servo output channel's raw pulse width and derives an off flag, a display string and a
 * 0-100 percent from it; the toolkit turns the underscored fields into notifying properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fenbetix.ViewModels
{
    /// <summary>
    /// Observable wrapper around a single RC_CHANNELS_SERVO_OUTPUT_RAW channel.
    /// </summary>
    public sealed partial class ServoChannelOutputViewModel : ObservableObject
    {
        public ServoChannelOutputViewModel(int channelNumber, string name, bool isMotor, bool isActive)
        {
            ChannelNumber = channelNumber;
            _name = name;
            IsMotor = isMotor;
            IsActive = isActive;
        }

        public int ChannelNumber { get; }
        public bool IsMotor { get; }

        /// <summary>
        /// Setting RawValue also raises change notifications for IsOff, ValueDisplay and Percent,
        /// because all three are computed from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsOff))]
        [NotifyPropertyChangedFor(nameof(ValueDisplay))]
        [NotifyPropertyChangedFor(nameof(Percent))]
        double _rawValue;

        [ObservableProperty]
        bool _isActive;

        [ObservableProperty]
        string _name;

        /// <summary>True when the channel is 0 µs or less — nothing wired.</summary>
        public bool IsOff => RawValue <= 0;

        /// <summary>
        /// Shows a fixed label when the value is zero or negative, otherwise the width rounded to
        /// whole microseconds.
        /// </summary>
        public string ValueDisplay => IsOff ? "꺼짐" : $"{RawValue:F0} µs";

        /// <summary>0-100 scale based on an 800-2200 µs PWM window.</summary>
        public double Percent
        {
            get
            {
                if (RawValue <= 0 || RawValue < 800) return 0;
                if (RawValue > 2200) return 100;
                // Linear map, e.g. 1500 gives (1500 - 800) / 1400 * 100 = 50.
                return (RawValue - 800) / (2200 - 800) * 100.0;
            }
        }
    }
}
