/*
 * CheckSanity runs FindFaults, wraps the list in a SanityCheckResultClass and returns its text.
 * FindFaults makes three passes over the configuration: duplicate keys among motors and boards,
 * then checks on each motor alone, then socket clashes among connected Eth_V0 motors. Every fault
 * found is collected; no check stops the ones after it, so one motor can produce several lines.
 */
using Mint.OpticalSystem;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Mint.Configuration
{
    /// <summary>
    /// Finds the faults of a hardware configuration that would make motors unusable: clashing
    /// indexes and sockets, missing boards, a motor type without its settings, and limits,
    /// factors, named positions or forbidden ranges that conversions can't work with.
    /// </summary>
    public class MotorConfigurationChecker
    {
        /// <summary>
        /// Only motors of these types must name a motor board that exists; motors of any other type
        /// skip the board lookup.
        /// </summary>
        private static readonly MotorsHardwareType[] TypesOnMotorBoards = { MotorsHardwareType.Eth_V0, MotorsHardwareType.Piezo_V0, MotorsHardwareType.Topas3_V0 };

        /// <summary>
        /// Empty when no fault is found, otherwise one line per fault. Every fault is an error.
        /// </summary>
        public string CheckSanity(HardwareConfiguration configuration)
        {
            return new SanityCheckResultClass(FindFaults(configuration)).ToString();
        }

        private static List<SanityCheckItem> FindFaults(HardwareConfiguration configuration)
        {
            var faults = new List<SanityCheckItem>();
            void Add(string description) => faults.Add(new SanityCheckItem(description, true));

            // One line is written per shared index, naming all motors on it; three motors at index
            // 3 give a single line.
            foreach (var sameIndex in configuration.Motors.GroupBy(d => d.Index).Where(d => d.Count() > 1))
                Add($"Motors {string.Join(", ", sameIndex.Select(d => "\"" + d.Title + "\""))} share index {sameIndex.Key}.");
            foreach (var sameIndex in configuration.MotorBoards.GroupBy(d => d.Index).Where(d => d.Count() > 1))
                Add($"{sameIndex.Count()} motor boards share index {sameIndex.Key}.");
            // Boards with a blank address are left out, so several boards whose address is not yet
            // set don't count as clashing.
            foreach (var sameAddress in configuration.MotorBoards.Where(d => !string.IsNullOrWhiteSpace(d.Address)).GroupBy(d => d.Address).Where(d => d.Count() > 1))
                Add($"Motor boards {string.Join(", ", sameAddress.Select(d => d.Index))} share address {sameAddress.Key}.");

            foreach (var motor in configuration.Motors)
            {
                var name = $"Motor {motor.Index} \"{motor.Title}\"";
                if (motor.HardwareType == MotorsHardwareType.Invalid)
                    Add($"{name} has no hardware type.");
                // The stated hardware type must come with its derived class; an Eth_V0 motor
                // stored as a plain MotorConfiguration has no register values.
                if ((motor.HardwareType == MotorsHardwareType.Eth_V0 && !(motor is EthV0MotorConfiguration))
                    || (motor.HardwareType == MotorsHardwareType.Piezo_V0 && !(motor is PiezoMotorConfiguration)))
                    Add($"{name} has hardware type {motor.HardwareType} but lacks the {motor.HardwareType} settings.");
                if (TypesOnMotorBoards.Contains(motor.HardwareType) && !configuration.MotorBoards.Any(d => d.Index == motor.MotorBoardIndex))
                    Add($"{name} is on motor board {motor.MotorBoardIndex}, which is not in the configuration.");
                if (motor.HardwareType == MotorsHardwareType.Eth_V0 && motor.Socket == MotorBoardSocket.None)
                    Add($"{name} is not connected to a socket.");
                // The conversion divides by Factor, so 0 would give infinite positions, and NaN or
                // infinity would spread through every converted position.
                if (motor.Factor == 0 || double.IsNaN(motor.Factor) || double.IsInfinity(motor.Factor))
                    Add($"{name} has factor {motor.Factor.ToString(CultureInfo.InvariantCulture)}; it must be a finite number other than 0.");
                if (motor.MaximalPosition <= 0)
                    Add($"{name} has maximal position {motor.MaximalPosition}; it must be above 0.");
                // Equal minimal and maximal velocities are accepted.
                if (motor.MinimalVelocity > motor.MaximalVelocity)
                    Add($"{name} has minimal velocity {motor.MinimalVelocity} above maximal velocity {motor.MaximalVelocity}.");
                // Both bounds are inclusive: positions 0 and MaximalPosition pass.
                foreach (var position in motor.NamedPositions.Where(d => d.Position < 0 || d.Position > motor.MaximalPosition))
                    Add($"{name} has named position \"{position.Name}\" at {position.Position}, outside 0..{motor.MaximalPosition}.");
                if (motor.ForbiddenRanges.Any(d => !d.IsValid))
                    Add($"{name} has a forbidden range without a number.");
            }

            // Unconnected motors are left out here, because the per-motor check already reports
            // them.
            var connected = configuration.Motors.Where(d => d.HardwareType == MotorsHardwareType.Eth_V0 && d.Socket != MotorBoardSocket.None);
            // The key joins board, section and socket, so the same socket on another section or
            // board is not a clash.
            foreach (var sameSocket in connected.GroupBy(d => new { d.MotorBoardIndex, d.SectionIndex, d.Socket }).Where(d => d.Count() > 1))
                Add($"Motors {string.Join(", ", sameSocket.Select(d => d.Index))} share socket {sameSocket.Key.Socket} of section {sameSocket.Key.SectionIndex} on motor board {sameSocket.Key.MotorBoardIndex}.");

            return faults;
        }
    }
}
