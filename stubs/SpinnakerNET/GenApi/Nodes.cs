// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GenApi node types. Each node
// keeps its value in memory; reads and writes check the node's access mode and range and throw a
// SpinnakerException (GenICam AccessException, OutOfRangeException, InvalidArgumentException) as the SDK does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpinnakerNET.GenApi
{
    public interface INode
    {
        string Name { get; }
        string DisplayName { get; }
        bool IsReadable { get; }
        bool IsWritable { get; }
    }

    public interface ICategory : INode
    {
        INode[] Children { get; }
    }

    public interface IInteger : INode
    {
        long Value { get; set; }
        long Min { get; }
        long Max { get; }
    }

    public interface IFloat : INode
    {
        double Value { get; set; }
        double Min { get; }
        double Max { get; }
    }

    public interface IBool : INode
    {
        bool Value { get; set; }
    }

    public interface IEnum : INode
    {
        EnumValue Value { get; set; }
        string[] Symbolics { get; }
    }

    public interface IString : INode
    {
        string Value { get; set; }
    }

    public interface INodeMap
    {
        T GetNode<T>(string name) where T : INode;
    }

    /// <summary>The value of an enumeration node, read and written as its symbolic name.</summary>
    public class EnumValue
    {
        public EnumValue(string symbolic) { String = symbolic; }
        public string String { get; }
        public static implicit operator EnumValue(string symbolic) => new EnumValue(symbolic);
        public static implicit operator string(EnumValue value) => value?.String;
        public override string ToString() => String;
    }

    public abstract class Node : INode
    {
        private readonly Func<bool> readable;
        private readonly Func<bool> writable;

        protected Node(string name, Func<bool> readable, Func<bool> writable)
        {
            Name = name;
            this.readable = readable ?? (() => true);
            this.writable = writable ?? (() => false);
        }

        public string Name { get; }
        public string DisplayName => string.Concat(Name.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(Name[i - 1]) ? " " + c : c.ToString()));
        public bool IsReadable => readable();
        public bool IsWritable => IsReadable && writable();

        protected void CheckReadable()
        {
            if (!IsReadable)
                throw new SpinnakerException($"Spinnaker: GenICam::AccessException= Node is not readable. : AccessException thrown in node '{Name}' [-2006]");
        }

        protected void CheckWritable()
        {
            if (!IsWritable)
                throw new SpinnakerException($"Spinnaker: GenICam::AccessException= Node is not writable. : AccessException thrown in node '{Name}' [-2006]");
        }

        protected SpinnakerException OutOfRange(object value, object min, object max) =>
            new SpinnakerException($"Spinnaker: GenICam::OutOfRangeException= Value {value} must be within [{min}, {max}]. : OutOfRangeException thrown in node '{Name}' [-2002]");
    }

    public class Category : Node, ICategory
    {
        public Category(string name, params INode[] children) : base(name, null, null) { Children = children; }
        public INode[] Children { get; }
    }

    public class Integer : Node, IInteger
    {
        private readonly Func<long> min;
        private readonly Func<long> max;
        private readonly Action written;
        private long value;

        public Integer(string name, long value, Func<long> min, Func<long> max, Func<bool> readable, Func<bool> writable, Action written = null)
            : base(name, readable, writable)
        {
            this.value = value;
            this.min = min;
            this.max = max;
            this.written = written;
        }

        public long Min { get { CheckReadable(); return min(); } }
        public long Max { get { CheckReadable(); return max(); } }

        public long Value
        {
            get { CheckReadable(); return value; }
            set
            {
                CheckWritable();
                if (value < min() || value > max())
                    throw OutOfRange(value, min(), max());
                this.value = value;
                written?.Invoke();
            }
        }

        /// <summary>Sets the value as the device does on its own (clamping after a related change).</summary>
        internal void Clamp() => value = Math.Max(min(), Math.Min(max(), value));

        internal long Raw => value;

        public static implicit operator long(Integer node) => node.Value;
        public override string ToString() => Value.ToString();
    }

    public class Float : Node, IFloat
    {
        private double value;

        public Float(string name, double value, double min, double max, Func<bool> readable, Func<bool> writable) : base(name, readable, writable)
        {
            this.value = value;
            MinValue = min;
            MaxValue = max;
        }

        private double MinValue { get; }
        private double MaxValue { get; }
        public double Min { get { CheckReadable(); return MinValue; } }
        public double Max { get { CheckReadable(); return MaxValue; } }

        public double Value
        {
            get { CheckReadable(); return value; }
            set
            {
                CheckWritable();
                if (value < MinValue || value > MaxValue)
                    throw OutOfRange(value, MinValue, MaxValue);
                this.value = value;
            }
        }

        internal double Raw => value;

        public static implicit operator double(Float node) => node.Value;
        public override string ToString() => Value.ToString();
    }

    public class BoolNode : Node, IBool
    {
        private bool value;

        public BoolNode(string name, bool value, Func<bool> readable, Func<bool> writable) : base(name, readable, writable) { this.value = value; }

        public bool Value
        {
            get { CheckReadable(); return value; }
            set { CheckWritable(); this.value = value; }
        }

        internal bool Raw => value;

        public override string ToString() => Value.ToString();
    }

    public class Enumeration : Node, IEnum
    {
        private string value;

        public Enumeration(string name, string value, IEnumerable<string> symbolics, Func<bool> readable, Func<bool> writable) : base(name, readable, writable)
        {
            this.value = value;
            Symbolics = symbolics.ToArray();
        }

        public string[] Symbolics { get; }

        public EnumValue Value
        {
            get { CheckReadable(); return value; }
            set
            {
                CheckWritable();
                if (!Symbolics.Contains(value?.String))
                    throw new SpinnakerException($"Spinnaker: GenICam::InvalidArgumentException= Feature '{Name}' has no entry '{value?.String}'. [-2001]");
                this.value = value.String;
            }
        }

        internal string Raw => value;

        public override string ToString() => Value.String;
    }

    public class StringNode : Node, IString
    {
        private string value;

        public StringNode(string name, string value, Func<bool> readable, Func<bool> writable) : base(name, readable, writable) { this.value = value; }

        public string Value
        {
            get { CheckReadable(); return value; }
            set { CheckWritable(); this.value = value; }
        }

        public override string ToString() => Value;
    }

    public class NodeMap : INodeMap
    {
        private readonly Dictionary<string, INode> nodes;

        public NodeMap(IEnumerable<INode> nodes) { this.nodes = nodes.ToDictionary(n => n.Name); }

        public T GetNode<T>(string name) where T : INode => nodes.TryGetValue(name, out var node) && node is T typed ? typed : default;
    }
}
