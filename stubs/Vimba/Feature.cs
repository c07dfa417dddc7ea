// Stand-in for the Vimba camera SDK (a device; not served): the camera features, kept in memory. An integer
// feature takes values inside its range on its increment, a float inside its range, an enumeration one of
// its entries; a computed feature is read-only. Features answer only while their camera is open; a wrong
// type, a read-only or locked feature, an unknown name or a value out of range throws VimbaException.
using System;
using System.Collections.Generic;
using System.Linq;

namespace AVT.VmbAPINET
{
    /// <summary>
    /// FeatureCollection finds a feature by name, and every public read of a Feature goes through
    /// Read, which checks that the camera is open and the feature has the expected kind. Every
    /// write goes through Write, which adds the writability check and the caller's validity test;
    /// the setter stores the value only after these checks pass, and an integer setter then runs
    /// its change callback.
    /// </summary>
    public class FeatureCollection
    {
        private readonly Dictionary<string, Feature> features;

        internal FeatureCollection(params Feature[] features)
        {
            this.features = features.ToDictionary(f => f.Name);
        }

        public Feature this[string name] => features.TryGetValue(name, out var feature) ? feature : throw new VimbaException($"Feature {name} not found");
    }

    public class Feature
    {
        private enum Kind { Integer, Float, Enumeration, Boolean, Command }

        private readonly Kind kind;
        private readonly Func<bool> open;
        private readonly Func<bool> writable;
        private readonly Func<long> intMin, intMax, computed;
        private readonly long increment = 1;
        private readonly double floatMin, floatMax;
        private readonly string[] entries;
        private readonly Action action;
        private long intValue;
        private double floatValue;
        private string enumValue;
        private bool boolValue;

        private Feature(string name, Kind kind, Func<bool> open, Func<bool> writable)
        {
            Name = name;
            this.kind = kind;
            this.open = open;
            this.writable = writable;
        }

        internal Feature(string name, long value, Func<long> min, Func<long> max, long increment, Func<bool> open, Func<bool> writable, Action changed = null)
            : this(name, Kind.Integer, open, writable)
        {
            intValue = value;
            intMin = min;
            intMax = max;
            this.increment = increment;
            action = changed;
        }

        internal Feature(string name, Func<long> computed, Func<bool> open)
            : this(name, Kind.Integer, open, () => false)
        {
            this.computed = computed;
            intMin = intMax = computed;
        }

        internal Feature(string name, double value, double min, double max, Func<bool> open, Func<bool> writable)
            : this(name, Kind.Float, open, writable)
        {
            floatValue = value;
            floatMin = min;
            floatMax = max;
        }

        internal Feature(string name, Func<bool> open, Func<bool> writable, params string[] entries)
            : this(name, Kind.Enumeration, open, writable)
        {
            this.entries = entries;
            enumValue = entries[0];
        }

        internal Feature(string name, bool value, Func<bool> open, Func<bool> writable)
            : this(name, Kind.Boolean, open, writable)
        {
            boolValue = value;
        }

        internal Feature(string name, Action command, Func<bool> open)
            : this(name, Kind.Command, open, () => true)
        {
            action = command;
        }

        internal string Name { get; }

        internal long Int
        {
            get => computed?.Invoke() ?? intValue;
            set => intValue = value;
        }

        internal double Float => floatValue;

        internal string Choice => enumValue;

        public bool IsReadable()
        {
            CheckOpen();
            return kind != Kind.Command;
        }

        public bool IsWritable()
        {
            CheckOpen();
            return computed == null && writable();
        }

        public long IntValue
        {
            get => Read(Kind.Integer, () => Int);
            set
            {
                Write(Kind.Integer, value >= IntRangeMin && value <= IntRangeMax && (value - IntRangeMin) % increment == 0, value);
                intValue = value;
                action?.Invoke();
            }
        }

        public long IntRangeMin => Read(Kind.Integer, intMin);

        public long IntRangeMax => Read(Kind.Integer, intMax);

        public long IntIncrement => Read(Kind.Integer, () => increment);

        public double FloatValue
        {
            get => Read(Kind.Float, () => floatValue);
            set
            {
                Write(Kind.Float, value >= floatMin && value <= floatMax, value);
                floatValue = value;
            }
        }

        public double FloatRangeMin => Read(Kind.Float, () => floatMin);

        public double FloatRangeMax => Read(Kind.Float, () => floatMax);

        public string EnumValue
        {
            get => Read(Kind.Enumeration, () => enumValue);
            set
            {
                Write(Kind.Enumeration, entries.Contains(value), value);
                enumValue = value;
            }
        }

        public bool BoolValue
        {
            get => Read(Kind.Boolean, () => boolValue);
            set
            {
                Write(Kind.Boolean, true, value);
                boolValue = value;
            }
        }

        public void RunCommand()
        {
            Write(Kind.Command, true, null);
            action();
        }

        private T Read<T>(Kind expected, Func<T> read)
        {
            CheckOpen();
            CheckKind(expected);
            return read();
        }

        private void Write(Kind expected, bool valid, object value)
        {
            CheckOpen();
            CheckKind(expected);
            if (computed != null || !writable())
                throw new VimbaException($"Feature {Name} is not writable");
            if (!valid)
                throw new VimbaException($"Value {value} is invalid for feature {Name}");
        }

        private void CheckOpen()
        {
            if (!open())
                throw new VimbaException($"Feature {Name}: camera is not open");
        }

        private void CheckKind(Kind expected)
        {
            if (kind != expected)
                throw new VimbaException($"Feature {Name} is no {expected} feature");
        }
    }
}
