namespace DradaZa.DradaZaLib
{
    /// <summary>
    /// One value as shown and typed, with its unit, e.g. "45.2" and "g-force".
    /// </summary>
    public class Measurement
    {
        public Measurement(string value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public string Value { get; }
        public string Unit { get; }
    }
}
