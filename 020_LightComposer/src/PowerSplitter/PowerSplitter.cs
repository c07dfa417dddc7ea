/*
 * Switches a power splitter between its OPA and pump outputs by setting a motor of the Topas
 * locator to a named position. Both public methods funnel into GoToNamedPosition, which finds the
 * motor by PVBSMotorIndex and the target position by its short name.
 */
using Mint.Abstractions;
using PropertyChanged;
using System.Linq;
using Garlic;
using System.ComponentModel;
using System.Runtime;
using Mint;
using Utils;
using EvmeVia.Abstractions;
using System;

namespace LightComposer.PowerSplitter
{
    public class PowerSplitter : INotifyPropertyChanged
    {
        public PowerSplitter(Locator topas, int pvbsMotorIndex, string namedPositionOfPumpOutput)
        {
            Topas = topas;
            PVBSMotorIndex = pvbsMotorIndex;
            NamedPositionOfPumpOutput = namedPositionOfPumpOutput;
        }

        private Locator Topas { get; }
        public int PVBSMotorIndex { get; }
        string NamedPositionOfPumpOutput { get; }
        static string NamedPositionOfOPAOutput { get{ return "OPA"; } }
        public void GoToOPAState()
        {
            GoToNamedPosition(NamedPositionOfOPAOutput);
        }
        public void GoTo1030State()
        {
            GoToNamedPosition(NamedPositionOfPumpOutput);
        }
        /// <summary>
        /// Does nothing if Topas is null, if no motor has the index, or if the motor has no
        /// position with that short name. In each search the first match wins.
        /// </summary>
        private void GoToNamedPosition(string namedPosition)
        {
            if (Topas is null)
                return;
            var motor = Topas?.AllMotorsViewModel?.Motors?.FirstOrDefault(m => m.Motor.Index == PVBSMotorIndex);
            var np = motor?.Motor?.NamedPositions?.FirstOrDefault(n => n.ShortName == namedPosition);
            if(motor != null && np != null)
                motor.Motor.TargetNamedPosition = np;
        }


        public event PropertyChangedEventHandler PropertyChanged;
    }
}
