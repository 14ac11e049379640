using System;
using System.Globalization;
using System.Text;

namespace VTS2.Base.Data.Readers.File.Sort
{
    /// <summary>
    /// Compares record keys. Plain keys compare as unsigned bytes, a key before any longer key that
    /// starts with it. Numeric keys are decoded and compared as numbers; a key that is no number
    /// sorts after the numbers, and two such keys compare as plain bytes.
    /// </summary>
    public class RecordComparer
    {
        private readonly Encoding _encoding;
        private readonly bool _isNumeric;

        public RecordComparer(Encoding a_encoding, bool a_isNumeric)
        {
            _encoding = a_encoding;
            _isNumeric = a_isNumeric;
        }

        public int Compare(ReadOnlySpan<byte> a_x, ReadOnlySpan<byte> a_y)
        {
            if (_isNumeric)
            {
                var xIsNumber = TryParse(a_x, out var x);
                var yIsNumber = TryParse(a_y, out var y);
                if (xIsNumber && yIsNumber) return x.CompareTo(y);
                if (xIsNumber != yIsNumber) return xIsNumber ? -1 : 1;
            }

            return a_x.SequenceCompareTo(a_y);
        }

        private bool TryParse(ReadOnlySpan<byte> a_key, out decimal a_number)
        {
            return decimal.TryParse(_encoding.GetString(a_key), NumberStyles.Float, CultureInfo.InvariantCulture, out a_number);
        }
    }
}
