// Stand-in for the SpinnakerNET camera SDK (a device; not served): the GenApi node types. Each node
// keeps its value in memory; reads and writes check the node's access mode and range and throw a
// SpinnakerException (GenICam AccessException, OutOfRangeException, InvalidArgumentException) as the SDK does.
// A written value raises the node's Updated callback; a node map finds every node by name, categories' children included.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpinnakerNET.GenApi
{
    public delegate void NodeEventHandler(INode node);

    public interface INode
    {
        string Name { get; }
        string DisplayName { get; }
        bool IsAvailable { get; }
        bool IsReadable { get; }
        bool IsWritable { get; }
        event NodeEventHandler Updated;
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
        EnumEntry[] Entries { get; }
    }

    public interface IString : INode
    {
        string Value { get; set; }
    }

    public interface INodeMap
    {
        T GetNode<T>(string name) where T : INode;
    }

    /// <summary>The value of an enumeration node, written as its symbolic name or as its entry's integer value.</summary>
    public class EnumValue
    {
        public EnumValue(string symbolic, long value = -1) { String = symbolic; Int = value; }
        public string String { get; }
        public long Int { get; }
        public static implicit operator EnumValue(string symbolic) => new EnumValue(symbolic);
        public static implicit operator EnumValue(long value) => new EnumValue(null, value);
        public static implicit operator string(EnumValue value) => value?.String;
        public override string ToString() => String;
    }

    /// <summary>An entry of an enumeration node; its value is its position among the node's symbolics.</summary>
    public class EnumEntry
    {
        public EnumEntry(string symbolic, long value) { Symbolic = symbolic; Value = value; }
        public string Symbolic { get; }
        public long Value { get; }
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
        /// <summary>
        /// The display name is built from the name, with a space put before each capital that
        /// follows a character that is not a capital, so ExposureTime shows as Exposure Time;
        /// GenICam nodes take their display name from the device description instead.
        /// </summary>
        public string DisplayName => string.Concat(Name.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(Name[i - 1]) ? " " + c : c.ToString()));
        public bool IsAvailable => readable();
        public bool IsReadable => readable();
        /// <summary>
        /// A node here is available exactly when it is readable, and writable only when it is also
        /// readable, so no node can be write-only; GenICam access modes also allow write-only
        /// nodes, which are available and writable but not readable.
        /// </summary>
        public bool IsWritable => IsReadable && writable();
        public event NodeEventHandler Updated;

        protected void OnUpdated() => Updated?.Invoke(this);

        protected void CheckReadable()
        {
            if (!IsReadable)
                throw new SpinnakerException($"Spinnaker: GenICam::AccessException= Node is not readable. : AccessException thrown in node '{Name}' [-2006]", Error.SPINNAKER_ERR_GENICAM_ACCESS);
        }

        protected void CheckWritable()
        {
            if (!IsWritable)
                throw new SpinnakerException($"Spinnaker: GenICam::AccessException= Node is not writable. : AccessException thrown in node '{Name}' [-2006]", Error.SPINNAKER_ERR_GENICAM_ACCESS);
        }

        protected SpinnakerException OutOfRange(object value, object min, object max) =>
            new SpinnakerException($"Spinnaker: GenICam::OutOfRangeException= Value {value} must be within [{min}, {max}]. : OutOfRangeException thrown in node '{Name}' [-2002]", Error.SPINNAKER_ERR_GENICAM_OUT_OF_RANGE);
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
                // Only the range is checked here; a GenICam integer node also rejects a value that
                // is not the minimum plus a whole multiple of its increment, which this stub does
                // not model.
                if (value < min() || value > max())
                    throw OutOfRange(value, min(), max());
                this.value = value;
                written?.Invoke();
                OnUpdated();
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
                OnUpdated();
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
            set { CheckWritable(); this.value = value; OnUpdated(); }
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
        /// <summary>
        /// Each entry's integer value is its index among the symbolics, and writing an integer
        /// Value picks the symbolic at that index; in GenICam an entry's integer value comes from
        /// the device description and need not match its position.
        /// </summary>
        public EnumEntry[] Entries => Symbolics.Select((symbolic, i) => new EnumEntry(symbolic, i)).ToArray();

        public EnumValue Value
        {
            get { CheckReadable(); return new EnumValue(value, Array.IndexOf(Symbolics, value)); }
            set
            {
                CheckWritable();
                var symbolic = value?.String ?? (value != null && value.Int >= 0 && value.Int < Symbolics.Length ? Symbolics[value.Int] : null);
                if (!Symbolics.Contains(symbolic))
                    throw new SpinnakerException($"Spinnaker: GenICam::InvalidArgumentException= Feature '{Name}' has no entry '{value?.String ?? value?.Int.ToString()}'. [-2001]", Error.SPINNAKER_ERR_GENICAM_INVALID_ARGUMENT);
                this.value = symbolic;
                OnUpdated();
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
            set { CheckWritable(); this.value = value; OnUpdated(); }
        }

        public override string ToString() => Value;
    }

    public class NodeMap : INodeMap
    {
        private readonly Dictionary<string, INode> nodes = new Dictionary<string, INode>();

        public NodeMap(IEnumerable<INode> nodes) { Add(nodes); }

        public T GetNode<T>(string name) where T : INode => nodes.TryGetValue(name, out var node) && node is T typed ? typed : default;

        private void Add(IEnumerable<INode> children)
        {
            foreach (var node in children)
            {
                nodes[node.Name] = node;
                if (node is ICategory category)
                    Add(category.Children);
            }
        }
    }
}
