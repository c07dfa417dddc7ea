/*
 * Holds the LightComposer settings as a mutable object that Newtonsoft.Json can serialize and that
 * bound code can observe through INotifyPropertyChanged. Each property pairs a private backing
 * field with a setter. The field's initializer supplies the default for a new instance. The setter
 * returns early when the incoming value equals the stored one; otherwise it stores the value and
 * calls OnPropertyChanged with the property's own name. Listeners therefore get one notification
 * per real change and none for repeated assignments of the same value.
 */
using System;
using System.Collections.Generic;
using BeamPositioning.Models;
using Mint.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;


namespace LightComposer.Configuration
{
    /// <summary>
    /// Settings for one LightComposer setup. No setter validates input, so any index, port or
    /// string is stored exactly as given.
    /// </summary>
    public class ExtendedOPAConfiguration : IHaveVersion, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised only from OnPropertyChanged and null until a handler subscribes. The event args
        /// carry the name produced by nameof, so renaming a property changes the name that
        /// listeners receive.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Old beam stabilization properties. For compatibility

        /// <summary>
        /// Backing value for the obsolete enum setting. StringEnumConverter makes Newtonsoft.Json
        /// write the enum member name instead of its number, and read it back from that name.
        /// </summary>
        private PositionProvider outputBeamStabilization;
        /// <summary>
        /// Configuration for output beam stabilization
        /// </summary>
        /// <remarks>OBSOLETE. use <see cref="BeamStabilization"/></remarks>
        [JsonConverter(typeof(StringEnumConverter))]
        [Obsolete("use BeamStabilization.Type property")]
        public PositionProvider OutputBeamStabilization
        {
            get { return this.outputBeamStabilization; }
            set
            {
                // Enum values compare by value, so assigning the current member again returns
                // without notifying.
                if (this.outputBeamStabilization == value)
                {
                    return;
                }
                this.outputBeamStabilization = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(OutputBeamStabilization)));
            }
        }

        /// <summary>
        /// Defaults to 16 for a new instance. When a JSON document omits this property, the value
        /// from the initializer stays in place.
        /// </summary>
        private int outputBeamStabilizationFirstMotorIndex = 16;
        /// <summary>
		/// Index of 1st motor of output beam stabilizing station
        /// </summary>
        /// <remarks>OBSOLETE. use <see cref="BeamPositioning.Models.HexapodInitConfiguration.FirstMotorId"/> or <see cref="LinearBeamPositioningConfiguration.Motors"/></remarks>
        [Obsolete]
        public int OutputBeamStabilizationFirstMotorIndex
        {
            get { return this.outputBeamStabilizationFirstMotorIndex; }
            set
            {
                if (this.outputBeamStabilizationFirstMotorIndex == value)
                {
                    return;
                }
                this.outputBeamStabilizationFirstMotorIndex = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(OutputBeamStabilizationFirstMotorIndex)));
            }
        }

        #endregion

        /// <summary>
        /// Starts as a fresh BeamInitConfiguration, so a new instance returns null here only after
        /// null has been assigned.
        /// </summary>
        private BeamInitConfiguration beamStabilization = new BeamInitConfiguration();
        /// <summary>
        /// Configuration for output beam stabilization
        /// </summary>
        [Description("Output beam stabilizer settings. Set to NONE to disable completely")]
        public BeamInitConfiguration BeamStabilization
        {
            get { return this.beamStabilization; }
            set
            {
                // Equals(object, object) is true for the same reference or for two nulls, and
                // otherwise defers to BeamInitConfiguration's own Equals. Changes made to
                // properties of the held object do not pass through this setter and raise no
                // notification here.
                if (Equals(this.beamStabilization, value))
                {
                    return;
                }
                this.beamStabilization = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(BeamStabilization)));
            }
        }

        private string sylosLogsRoot;
        /// <summary>
        /// Sets the root folder for LightComposer logs.
        /// </summary>
        [Description("Folder for LightComposer logs")]
        public string SylosLogsRoot
        {
            get { return this.sylosLogsRoot; }
            set
            {
                // The comparison is ordinal, so replacing "Logs" with "logs" still stores the
                // value and notifies. Two nulls compare equal, so clearing a value that is already
                // null raises nothing.
                if (string.Equals(this.sylosLogsRoot, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.sylosLogsRoot = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SylosLogsRoot)));
            }
        }

        /// <summary>
        /// Defaults to 35120 for a new instance.
        /// </summary>
        private int restServicesPort = 35120;
        /// <summary>
        /// Rest services port
        /// </summary>
        [Description("Port for REST services. Only change if previous one is in use for some reason")]
        public int RestServicesPort
        {
            get { return this.restServicesPort; }
            set
            {
                // On a fresh instance, assigning 35120 returns at once. Assigning 35121 stores it
                // and raises PropertyChanged once with the name "RestServicesPort".
                if (this.restServicesPort == value)
                {
                    return;
                }
                this.restServicesPort = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(RestServicesPort)));
            }
        }

        /// <summary>
        /// Defaults to 1. Zero and negative numbers are stored as given.
        /// </summary>
        private int compressorMixerIndex = 1;
        public int CompressorMixerIndex
        {
            get { return this.compressorMixerIndex; }
            set
            {
                if (this.compressorMixerIndex == value)
                {
                    return;
                }

                this.compressorMixerIndex = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(CompressorMixerIndex)));
            }
        }

        /// <summary>
        /// False by default, like the other bool fields that have no initializer.
        /// </summary>
        private bool allow1030Output;
        /// <summary>
        /// Enables switching between OPA and 1030nm output
        /// </summary>
        [Description("Enables switching between OPA and 1030nm output")]
        public bool Allow1030Output
        {
            get { return this.allow1030Output; }
            set
            {
                if (this.allow1030Output == value)
                {
                    return;
                }
                this.allow1030Output = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Allow1030Output)));
            }
        }

        /// <summary>
        /// Defaults to 9 for a new instance.
        /// </summary>
        private int pvbsIndex = 9;
        /// <summary>
        /// Motor index of 1030nm power splitter
        /// </summary>
        [Description("Motor index of 1030nm power splitter (PVBS)")]
        public int PVBSIndex
        {
            get { return this.pvbsIndex; }
            set
            {
                if (this.pvbsIndex == value)
                {
                    return;
                }
                this.pvbsIndex = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PVBSIndex)));
            }
        }

        /// <summary>
        /// Default named position. The setter compares ordinally, so case and spacing must match
        /// exactly for an assignment to count as no change.
        /// </summary>
        private string namedPositionOf1030Output = "1030 nm";
        /// <summary>
        /// Named power splitter's position for switching the output to 1030nm. OPA named position must be "OPA"
        /// </summary>
        [Description("Named position of 1030nm output. \n OPA named position must be \"OPA\"")]
        public string NamedPositionOf1030Output
        {
            get { return this.namedPositionOf1030Output; }
            set
            {
                if (string.Equals(this.namedPositionOf1030Output, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.namedPositionOf1030Output = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(NamedPositionOf1030Output)));
            }
        }

        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        private List<AttenuatorConfiguration> attenuators = new List<AttenuatorConfiguration>();
        public List<AttenuatorConfiguration> Attenuators
        {
            get { return this.attenuators; }
            set
            {
                // Compares through the getter, which returns the same field. List does not
                // override Equals, so this returns early only for the identical list instance or
                // for null to null; a different list with the same items still notifies. Adding to
                // or removing from the held list raises nothing, because only this setter calls
                // OnPropertyChanged.
                if (Equals(this.Attenuators, value))
                {
                    return;
                }

                this.attenuators = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Attenuators)));
            }
        }

        private string version = "0.0.0.0";
        /// <summary>
        /// Light composer configuration version
        /// </summary>
        [Description("LightComposer configuration version")]
        public string Version
        {
            get { return this.version; }
            set
            {
                if (string.Equals(this.version, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.version = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Version)));
            }
        }
        /// <summary>
        /// From here on the properties carry DataMember rather than Description attributes. Each
        /// setter follows the same compare, store and notify sequence.
        /// </summary>
        private string systemVersion = string.Empty;
        [DataMember]
        public string SystemVersion
        {
            get { return this.systemVersion; }
            set
            {
                if (string.Equals(this.systemVersion, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.systemVersion = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SystemVersion)));
            }
        }

        private bool allowRemoteControl;
        [DataMember]
        public bool AllowRemoteControl
        {
            get { return this.allowRemoteControl; }
            set
            {
                if (this.allowRemoteControl == value)
                {
                    return;
                }
                this.allowRemoteControl = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(AllowRemoteControl)));
            }
        }

        /// <summary>
        /// Default text for the first channel. This message and the next are plain strings stored
        /// as given, including null.
        /// </summary>
        private string primaryChannelMessage = "Full-power 1030 nm output only";
        [DataMember]
        public string PrimaryChannelMessage
        {
            get { return this.primaryChannelMessage; }
            set
            {
                if (string.Equals(this.primaryChannelMessage, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.primaryChannelMessage = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(PrimaryChannelMessage)));
            }
        }

        private string secondaryChannelMessage = "Tunable output only";
        [DataMember]
        public string SecondaryChannelMessage
        {
            get { return this.secondaryChannelMessage; }
            set
            {
                if (string.Equals(this.secondaryChannelMessage, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.secondaryChannelMessage = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(SecondaryChannelMessage)));
            }
        }

        private bool enableTriggerControl;
        [DataMember]
        public bool EnableTriggerControl
        {
            get { return this.enableTriggerControl; }
            set
            {
                if (this.enableTriggerControl == value)
                {
                    return;
                }
                this.enableTriggerControl = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(EnableTriggerControl)));
            }
        }

        /// <summary>
        /// Defaults to 60. The setter accepts any int, including negatives.
        /// </summary>
        private int triggerDelayOffset = 60;
        [DataMember]
        public int TriggerDelayOffset
        {
            get { return this.triggerDelayOffset; }
            set
            {
                if (this.triggerDelayOffset == value)
                {
                    return;
                }
                this.triggerDelayOffset = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(TriggerDelayOffset)));
            }
        }

        private bool isDemo;
        /// <summary>
        /// Whether Demo mode is enabled or not
        /// </summary>
        [DataMember]
        public bool IsDemo
        {
            get { return this.isDemo; }
            set
            {
                if (this.isDemo == value)
                {
                    return;
                }
                this.isDemo = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsDemo)));
            }
        }

        private bool keepOPAWarm;
        /// <summary>
        /// Whether KeepOPAWarm mode is enabled or not
        /// </summary>
        [DataMember]
        public bool KeepOPAWarm
        {
            get { return this.keepOPAWarm; }
            set
            {
                if (this.keepOPAWarm == value)
                {
                    return;
                }
                this.keepOPAWarm = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(KeepOPAWarm)));
            }
        }

        /// <summary>
        /// Starts at zero for a new instance.
        /// </summary>
        private double keepOPAWarmTimerMinutes;
        /// <summary>
        /// Timer for the KeepOPAWarm mode in minutes
        /// </summary>
        [DataMember]
        public double KeepOPAWarmTimerMinutes
        {
            get { return this.keepOPAWarmTimerMinutes; }
            set
            {
                // The double comparison is exact. NaN never equals itself, so assigning NaN stores
                // and notifies on every call, while 0.0 and -0.0 compare equal, so the second is
                // ignored.
                if (this.keepOPAWarmTimerMinutes == value)
                {
                    return;
                }
                this.keepOPAWarmTimerMinutes = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(KeepOPAWarmTimerMinutes)));
            }
        }

        /// <summary>
        /// Protected so that a derived class can raise notifications for its own properties through
        /// the same event.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            // The handler is copied into a local before the null check. A subscriber removed on
            // another thread between the check and the call therefore cannot leave a null delegate
            // to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                // Invokes every subscribed handler synchronously on the caller's thread, with this
                // object as sender. An exception thrown by a handler propagates out of the
                // property setter after the new value has already been stored.
                handler(this, eventArgs);
            }
        }
    }
}
