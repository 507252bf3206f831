// Stand-in for the Navisworks API (Navisworks is not on these machines): property categories,
// properties and their typed values.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Navisworks.Api
{
    public class PropertyCategory
    {
        public PropertyCategory(string displayName, string name)
        {
            DisplayName = displayName;
            Name = name;
        }

        public string DisplayName { get; }
        public string Name { get; }
        public List<DataProperty> Properties { get; } = new List<DataProperty>();
    }

    public class DataProperty
    {
        public DataProperty(string displayName, string name, VariantData value)
        {
            DisplayName = displayName;
            Name = name;
            Value = value;
        }

        public string DisplayName { get; }
        public string Name { get; }
        public VariantData Value { get; }
    }

    public enum VariantDataType
    {
        None, Double, Int32, Boolean, DisplayString, DateTime, DoubleLength, DoubleArea,
        DoubleVolume, DoubleAngle, NamedConstant, IdentifierString, Point3D
    }

    public class NamedConstant
    {
        public NamedConstant(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    /// <summary>A value of one type; each To… method reads it as that type and throws for another.</summary>
    public class VariantData
    {
        private readonly object value;

        /// <summary>value is the .NET form of the type: double, int, bool, string, DateTime, NamedConstant or Point3D.</summary>
        public VariantData(VariantDataType dataType, object value)
        {
            DataType = dataType;
            this.value = value;
        }

        public VariantDataType DataType { get; }
        public bool IsNone => DataType == VariantDataType.None;

        public static VariantData FromDisplayString(string text) => new VariantData(VariantDataType.DisplayString, text);
        public static VariantData FromDouble(double number) => new VariantData(VariantDataType.Double, number);

        public double ToDouble() => As<double>(VariantDataType.Double);
        public double ToDoubleLength() => As<double>(VariantDataType.DoubleLength);
        public double ToDoubleArea() => As<double>(VariantDataType.DoubleArea);
        public double ToDoubleVolume() => As<double>(VariantDataType.DoubleVolume);
        public double ToDoubleAngle() => As<double>(VariantDataType.DoubleAngle);
        public int ToInt32() => As<int>(VariantDataType.Int32);
        public bool ToBoolean() => As<bool>(VariantDataType.Boolean);
        public string ToDisplayString() => As<string>(VariantDataType.DisplayString);
        public DateTime ToDateTime() => As<DateTime>(VariantDataType.DateTime);
        public NamedConstant ToNamedConstant() => As<NamedConstant>(VariantDataType.NamedConstant);
        public string ToIdentifierString() => As<string>(VariantDataType.IdentifierString);
        public Point3D ToPoint3D() => As<Point3D>(VariantDataType.Point3D);

        /// <summary>The value as a number when it is one, for numeric search comparisons.</summary>
        internal double? Number => value is double || value is int ? Convert.ToDouble(value) : (double?)null;

        /// <summary>The value's text, which search conditions match against.</summary>
        public override string ToString() => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        private T As<T>(VariantDataType type)
        {
            if (DataType != type)
                throw new InvalidOperationException($"Value is {DataType}, not {type}");
            return (T)value;
        }
    }
}
