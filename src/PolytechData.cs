/*
 * Value object for one result row: text identifiers and a timestamp, a numeric Value with three
 * further doubles, spectrum counts and an optional constituent number. Equality and hashing cover
 * every field except ConstituentNumber, so two rows that differ only there are equal. The copy
 * constructor also skips ConstituentNumber and leaves it null on the copy. The == and != operators
 * go through the static object.Equals, which handles null on either side before calling the
 * override.
 */
namespace ELBELIA.Mirus.Attachments.PolytecNIR
{
    public class PolytechData
    {
        public PolytechData()
        {
        }

        /// <summary>
        /// allData must not be null; its first property read would throw NullReferenceException.
        /// </summary>
        public PolytechData(PolytechData allData)
        {
            TimeStamp = allData.TimeStamp;
            IdRec = allData.IdRec;
            IdSeries = allData.IdSeries;
            CalName = allData.CalName;
            ApplicationName = allData.ApplicationName;
            CpfName = allData.CpfName;
            Name = allData.Name;
            Value = allData.Value;
            U = allData.U;
            H = allData.H;
            S = allData.S;
            NumSpec = allData.NumSpec;
            NumSpecOk = allData.NumSpecOk;
            NumSpecOkPercent = allData.NumSpecOkPercent;
        }

        public string TimeStamp { get; set; }
        public string IdRec { get; set; }
        public string IdSeries { get; set; }
        public string CalName { get; set; }
        public string ApplicationName { get; set; }
        public string CpfName { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
        public double U { get; set; }
        public double H { get; set; }
        public double S { get; set; }
        public int NumSpec { get; set; }
        public int NumSpecOk { get; set; }
        public int NumSpecOkPercent { get; set; }
        /// <summary>
        /// Excluded from copying, equality, hashing and ToString.
        /// </summary>
        public int? ConstituentNumber { get; set; }

        /// <summary>
        /// string.Equals is null-safe and ordinal. double.Equals treats NaN as equal to NaN, unlike
        /// ==, so rows holding NaN still compare equal.
        /// </summary>
        protected bool Equals(PolytechData other)
        {
            return string.Equals(IdRec, other.IdRec) && string.Equals(TimeStamp, other.TimeStamp) &&
                   string.Equals(IdSeries, other.IdSeries) && string.Equals(CalName, other.CalName) &&
                   string.Equals(ApplicationName, other.ApplicationName) &&
                   string.Equals(CpfName, other.CpfName) && string.Equals(Name, other.Name) &&
                   Value.Equals(other.Value) && U.Equals(other.U) && H.Equals(other.H) && S.Equals(other.S) &&
                   NumSpec == other.NumSpec && NumSpecOk == other.NumSpecOk && NumSpecOkPercent == other.NumSpecOkPercent;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a subclass never equals a base
            // instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((PolytechData) obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply wrap on overflow instead of throwing. It hashes the same
            // fields Equals compares, so equal rows hash alike. Because every property is
            // settable, changing one after storing a row in a hash set or dictionary key changes
            // its hash.
            unchecked
            {
                int hashCode = (IdRec != null ? IdRec.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TimeStamp != null ? TimeStamp.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (IdSeries != null ? IdSeries.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CalName != null ? CalName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ApplicationName != null ? ApplicationName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CpfName != null ? CpfName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Value.GetHashCode();
                hashCode = (hashCode * 397) ^ U.GetHashCode();
                hashCode = (hashCode * 397) ^ H.GetHashCode();
                hashCode = (hashCode * 397) ^ S.GetHashCode();
                hashCode = (hashCode * 397) ^ NumSpec;
                hashCode = (hashCode * 397) ^ NumSpecOk;
                hashCode = (hashCode * 397) ^ NumSpecOkPercent;
                return hashCode;
            }
        }

        public static bool operator ==(PolytechData left, PolytechData right)
        {
            // Two nulls are equal, and null versus non-null is not.
            return Equals(left, right);
        }

        public static bool operator !=(PolytechData left, PolytechData right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// ConstituentNumber is not included in this text.
        /// </summary>
        public override string ToString()
        {
            return
                $"TimeStamp: {TimeStamp}, IdRec: {IdRec}, IdSeries: {IdSeries}, CalName: {CalName}, ApplicationName: {ApplicationName}, CpfName: {CpfName}, Name: {Name}, Value: {Value}, U: {U}, H: {H}, S: {S}, NumSpec: {NumSpec}, NumSpecOk: {NumSpecOk}, NumSpecOkPercent: {NumSpecOkPercent}";
        }
    }
}
