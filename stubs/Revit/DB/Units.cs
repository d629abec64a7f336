// Stand-in of the host API (Revit), used to build and run the add-in here.
namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL = 0, METRIC = 1 }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new("autodesk.spec.aec:length-2.0.0");
    }

    public static partial class UnitTypeId
    {
        static ForgeTypeId U(string n) => new("autodesk.unit.unit:" + n + "-1.0.1");
        public static ForgeTypeId Millimeters => U("millimeters");
        public static ForgeTypeId Centimeters => U("centimeters");
        public static ForgeTypeId Meters => U("meters");
        public static ForgeTypeId Feet => U("feet");
        public static ForgeTypeId Inches => U("inches");
    }

    public static partial class UnitUtils
    {
        /// <summary>Feet per one of the given length unit.</summary>
        static double Factor(ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? 1 / 304.8 : unit == UnitTypeId.Centimeters ? 1 / 30.48 : unit == UnitTypeId.Meters ? 1 / 0.3048
            : unit == UnitTypeId.Inches ? 1 / 12.0 : unit == UnitTypeId.Feet ? 1
            : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a length unit: " + unit);

        /// <summary>
        /// Only the five length units in Factor convert in this stub, and any other unit throws;
        /// Revit's UnitUtils converts every unit type.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);

        /// <summary>A length in feet as the document shows it: in its length unit, rounded to a whole number.</summary>
        internal static string Format(Document doc, double feet)
        {
            double v = Math.Round(ConvertFromInternalUnits(feet, doc?.lengthUnit ?? UnitTypeId.Millimeters));
            return (v == 0 ? 0 : v).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public partial class FormatOptions
    {
        readonly ForgeTypeId unit;
        internal FormatOptions(ForgeTypeId unitTypeId) { unit = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => unit;
    }

    public partial class Units
    {
        readonly ForgeTypeId length;
        internal Units(ForgeTypeId length) { this.length = length; }
        /// <summary>
        /// Only the length spec has format options in this stub, and other specs throw; Revit gives
        /// format options for every spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            specTypeId == SpecTypeId.Length ? new FormatOptions(length) : throw new Autodesk.Revit.Exceptions.ArgumentException("Only lengths have format options here.");
    }
}
