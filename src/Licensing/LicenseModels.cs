/*
 * Holds the licence states, notice severities and fixed licensing values: the product name, a
 * 15-day trial length, edition identifiers paired with activation counts, and two Base64 key
 * constants.
 */
namespace RhinoLaserGRBL.Licensing
{
    internal enum LicenseState
    {
        Trial,
        Active,
        Expired,
        UpdateRequired,
        Invalid
    }

    internal enum LicenseNoticeSeverity
    {
        None,
        Info,
        Warning,
        Critical
    }

    internal static class LicensePolicy
    {
        public const string ProductName = "RhinoLaserGRBL";
        public const int TrialDays = 15;

        public const string IndividualEdition = "INDIVIDUAL";
        public const int IndividualMaxActivations = 2;
        public const string StudioEdition = "STUDIO";
        public const int StudioMaxActivations = 5;
        public const string BusinessEdition = "BUSINESS";
        /// <summary>
        /// Unlike the counts for the other two editions, this one is named as a minimum rather than
        /// a maximum.
        /// </summary>
        public const int BusinessMinimumActivations = 10;

        internal const string PublicModulusBase64 =
            "2FEEF+nTWHWi6K8kSkyIqShD6s0NW4ib2KN31tTHNJAVEYpxNDQ5RD2w4AQ2SQRMNg79H73deW+i7MPZtDpFbYwGqW2oiaN+wD1QZDr9dTcHTKEucsqElILiNLU8JyAVEzdGDyKWvl0V9X9FWglmb3a7q1+GPN/+fQYSa2QFHw+u6YzFPh5f3p6WKc4oEWGKVx1N7nU+1weIiXLuSy4WjBeEbqKLdLIW3SAVltImIOxgKdvkGdqVX45Jr2ZGs9Okmh/6NQALlkcG0MxA3M/H2CO4t5pcL6AslD+pA1f9xR4osRyppptJIkuPZAqsj3YHS9PeYwzKUm6XzizL2kbTgPx/XrX4SVNJLUgcTF2IWEKEOhtVtyl/xuKBaSCaiABwjMmKtu/XfmtYUhdhKSXvUBfox2mrRFZGtQYuLb/EsXRMlxlNOI4bobomHMoicE1kSTnbxXwWRy75XN2G0roHdsjzGjGZO9J2yxpt8HZ9zte/2B62XVBRzlBgJ/XsVa69";
        internal const string PublicExponentBase64 = "AQAB";
    }
}
