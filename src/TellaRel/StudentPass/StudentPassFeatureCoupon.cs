using System;

namespace TellaRel.StudentPass
{
    /// <summary>
    /// A school's coupon that gives a student a feature until it expires.
    /// </summary>
    [Serializable]
    public class StudentPassFeatureCoupon
    {
        public string code;
        /// <summary>
        /// Unix time in milliseconds.
        /// </summary>
        public long expires_at;

        public bool IsValid()
        {
            return expires_at > DateTime.UtcNow.ToUnixTimestampMilliseconds();
        }
    }
}
