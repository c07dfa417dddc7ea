/*
 * Turns JSON push messages into typed in-process events. HandleMessage deserializes a payload
 * holding a list of messages, and each message's numeric Id picks one private MemBus typed bus;
 * the message's Data is converted to that bus's type and published. Consumers subscribe through
 * the public subscriber properties, each exposing one of those buses. The buses are created once
 * per instance, so subscribers must attach to the same instance that receives HandleMessage calls,
 * and only messages published after they attach reach them.
 */
using System;
using MemBus;
using Mint.Abstractions;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;

namespace Garlic {
    public class PushMessagesHelper {
        /// <summary>
        /// Only the subscriber side is exposed, so publishing on these buses happens solely through
        /// HandleMessage.
        /// </summary>
        public ITypedSubscriber<bool> Shutter => ShutterBus.AsSubscriber;
        public ITypedSubscriber<IndexedShutterMinimalState> IndexedShutter => IndexedShutterBus.AsSubscriber;
        public ITypedSubscriber<bool> IsShutterTemporarilyClosedDueSafetyReasons => IsShutterTemporarilyClosedDueSafetyReasonsBus.AsSubscriber;
        public ITypedSubscriber<bool> IsShutterOpenIgnoringTemporarily => IsShutterOpenIgnoringTemporarilyBus.AsSubscriber;
        public ITypedSubscriber<bool> UseLaserOutputControl => UseLaserOutputControlBus.AsSubscriber;
        public ITypedSubscriber<bool> Interlock => InterlockBus.AsSubscriber;


        public ITypedSubscriber<OutputData> WavelengthOutput    => WavelengthOutputBus.AsSubscriber;
        public ITypedSubscriber<double> WavelengthSettingCompletionPart    => WavelengthSettingCompletionPartBus.AsSubscriber;

        public ITypedSubscriber<OpticalSystemData> WavelengthOutputFullData    => WavelengthOutputFullDataBus.AsSubscriber;

        public ITypedSubscriber<bool> LaserOutputEnabled => LaserOutputEnabledBus.AsSubscriber;
        public ITypedSubscriber<int> LaserPulsePickerDivider => LaserPulsePickerDividerBus.AsSubscriber;
        public ITypedSubscriber<double> LaserAttenuatorPercentage => LaserAttenuatorPercentageBus.AsSubscriber;
        public ITypedSubscriber<bool> LaserConnectionOk => LaserConnectionOkBus.AsSubscriber;

        public ITypedSubscriber<System.Collections.Generic.List<BasicInteractionInfo>> ExpandedInteractions => ExpandedInteractionsBus.AsSubscriber;

        public ITypedSubscriber<GeneralFailure> GeneralFailure => GeneralFailureBus.AsSubscriber;

        /// <summary>
        /// Get-only auto-properties with initializers, so each bus is created with the instance and
        /// never replaced, keeping existing subscriptions valid.
        /// </summary>
        private ITypedBus<bool> ShutterBus {
            get;
        } = MemBusTyped<bool>.Create();


        private ITypedBus<IndexedShutterMinimalState> IndexedShutterBus {
            get;
        } = MemBusTyped<IndexedShutterMinimalState>.Create();


        private ITypedBus<bool> IsShutterTemporarilyClosedDueSafetyReasonsBus {
            get;
        } = MemBusTyped<bool>.Create();

        private ITypedBus<bool> IsShutterOpenIgnoringTemporarilyBus {
            get;
        } = MemBusTyped<bool>.Create();

        private ITypedBus<bool> UseLaserOutputControlBus {
            get;
        } = MemBusTyped<bool>.Create();

        private ITypedBus<bool> InterlockBus {
            get;
        } = MemBusTyped<bool>.Create();


        private ITypedBus<OutputData> WavelengthOutputBus {
            get;
        } = MemBusTyped<OutputData>.Create();

        private ITypedBus<double> WavelengthSettingCompletionPartBus {
            get;
        } = MemBusTyped<double>.Create();

        private ITypedBus<OpticalSystemData> WavelengthOutputFullDataBus {
            get;
        } = MemBusTyped<OpticalSystemData>.Create();

        private ITypedBus<bool> LaserOutputEnabledBus {
            get;
        } = MemBusTyped<bool>.Create();
        private ITypedBus<int> LaserPulsePickerDividerBus {
            get;
        } = MemBusTyped<int>.Create();
        private ITypedBus<double> LaserAttenuatorPercentageBus {
            get;
        } = MemBusTyped<double>.Create();
        private ITypedBus<bool> LaserConnectionOkBus {
            get;
        } = MemBusTyped<bool>.Create();

        private ITypedBus<System.Collections.Generic.List<BasicInteractionInfo>> ExpandedInteractionsBus {
            get;
        } = MemBusTyped<System.Collections.Generic.List<BasicInteractionInfo>>.Create();

        private ITypedBus<GeneralFailure> GeneralFailureBus {
            get;
        } = MemBusTyped<GeneralFailure>.Create();


        /// <summary>
        /// Expects a JSON object matching PushStateChangedPayload; messages are published one by
        /// one in list order, each synchronously through its bus.
        /// </summary>
        public void HandleMessage(string s) {
            PushStateChangedPayload payload = null;

            // Malformed JSON throws inside DeserializeObject; the exception is discarded, payload
            // stays null, and the check below ends the call without publishing anything.
            try {
                payload = JsonConvert.DeserializeObject<PushStateChangedPayload>(s);
            } catch (Exception ) {
                
            }

            // Also covers input that deserializes to no object, such as the JSON literal null.
            if (payload == null) {
                return;
            }


            // Exceptions from the conversions below are not caught here, so a message whose Data
            // does not fit its bus type ends the loop and the messages after it are not published.
            foreach (PushStateChangedMessage message in payload.Messages) {
                switch (message.Id) {
                // Ids are grouped by hundreds: 1xx shutter and interlock flags, 2xx wavelength
                // output, 3xx laser settings, 400 interactions, 500 failures.
                case 100:
                    // Scalar Data uses the JToken explicit conversion, so a JSON true becomes the
                    // published bool.
                    ShutterBus.PublishTyped((bool)message.Data);
                    break;
                case 104:
                    // Object-shaped Data is materialized with ToObject, building a new
                    // IndexedShutterMinimalState from the token's properties.
                    IndexedShutterBus.PublishTyped((IndexedShutterMinimalState)message.Data.ToObject<IndexedShutterMinimalState>());
                    break;
                case 101:
                    IsShutterTemporarilyClosedDueSafetyReasonsBus.PublishTyped((bool)message.Data);
                    break;
                case 102:
                    IsShutterOpenIgnoringTemporarilyBus.PublishTyped((bool)message.Data);
                    break;
                case 103:
                    UseLaserOutputControlBus.PublishTyped((bool)message.Data);
                    break;
                case 110:
                    InterlockBus.PublishTyped((bool)message.Data);
                    break;


                case 200:
                    WavelengthOutputBus.PublishTyped((OutputData)message.Data.ToObject<OutputData>());
                    break;
                case 201:
                    // The double conversion accepts both fractional and integer JSON numbers, so 1
                    // publishes 1.0.
                    WavelengthSettingCompletionPartBus.PublishTyped((double)message.Data);
                    break;
                case 202:
                    WavelengthOutputFullDataBus.PublishTyped((OpticalSystemData)message.Data.ToObject<OpticalSystemData>());
                    break;



                case 300:
                    LaserOutputEnabledBus.PublishTyped((bool)message.Data);
                    break;
                case 301:
                    // Converted to int, so the divider arrives as a whole number.
                    LaserPulsePickerDividerBus.PublishTyped((int)message.Data);
                    break;
                case 302:
                    LaserAttenuatorPercentageBus.PublishTyped((double)message.Data);
                    break;
                case 303:
                    LaserConnectionOkBus.PublishTyped((bool)message.Data);
                    break;

                case 400:
                    // The whole list is published as one event, so subscribers receive the
                    // complete set on each message rather than individual items.
                    ExpandedInteractionsBus.PublishTyped((System.Collections.Generic.List<BasicInteractionInfo>)message.Data.ToObject<System.Collections.Generic.List<BasicInteractionInfo>>());
                    break;
                case 500:
                    // Failures travel on their own bus, so listeners for state changes do not see
                    // them.
                    GeneralFailureBus.PublishTyped((GeneralFailure)message.Data.ToObject<GeneralFailure>());
                    break;
                // Ids with no case are skipped silently and the loop continues with the next
                // message.
                default:
                    break;
                }

            }


        }
    }
}
