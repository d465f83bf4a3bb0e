using System;

namespace PriveVel
{
    /// <summary>Stworzenie odczytane z klienta: id, imię, pozycja, rodzaj i HP w procentach.</summary>
    public sealed class CreatureInfo
    {
        public uint Id;
        public string Name;
        public int X;
        public int Y;
        public int Z;
        public CreatureKind Kind;
        public int HpPercent;
        public ulong Address;

        /// <summary>Odległość w kratkach (większa z różnic X i Y).</summary>
        public int DistanceTo(CreatureInfo o)
        {
            // The Chebyshev distance ignores Z. E.g. (0,0) to (3,1) is 3.
            return Math.Max(Math.Abs(X - o.X), Math.Abs(Y - o.Y));
        }

        public override string ToString()
        {
            return Name + " (" + HpPercent + "%)";
        }
    }
}
